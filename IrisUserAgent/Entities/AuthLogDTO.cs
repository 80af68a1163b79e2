/*
 * Carries an authentication key together with the user, booking and misuse details for one
 * authentication log entry.
 */
using System;

namespace IrisUserAgent.Entities
{
    public class AuthLogDTO
    {
        public Guid AuthKey { get; set; }
        public UserDTO User { get; set; }
        public ResourceBookingRecordDTO Booking { get; set; }
        public MisuseInfo MisuseInfo { get; set; }

        public AuthLogDTO()
        {
        }
    }
}
