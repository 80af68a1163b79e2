/*
 * Data carriers for a resource booking: its time span, user, optional operator, resource and
 * booking identifiers, plus its organization and misuse details.
 */
using System;

namespace IrisUserAgent.Entities
{
    public class ResourceBookingRecordDTO
    {
        public int Id { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int UserId { get; set; }
        public int? OperatorId { get; set; }
        public int ResourceId { get; set; }
        public Guid BookingGuid { get; set; }
        public OrganizationDTO Organization { get; set; }
        public MisuseInfo MisuseInfo { get; set; }
        public UserDTO User { get; set; }

        public ResourceBookingRecordDTO()
        {
        }
    }

    /// <summary>
    /// The same booking record with an extra UserName string next to the inherited fields.
    /// </summary>
    public class ResourceBookingRecordExtended : ResourceBookingRecordDTO
    {
        public string UserName { get; set; }

        public ResourceBookingRecordExtended()
        {
        }
    }
}
