/*
 * Defines the booking record sent over the watchdog pipe, which protobuf-net serializes by member
 * tags 1 to 4, and the ClockInfo object that ClockWindow stores.
 */
using System;
using ProtoBuf;

namespace IrisUserAgentInterop.Entities
{
    [ProtoContract]
    public class SessionBookingLog
    {
        [ProtoMember(1)]
        public int SessionId { get; set; }

        [ProtoMember(2)]
        public string Domain { get; set; }

        [ProtoMember(3)]
        public string User { get; set; }

        [ProtoMember(4)]
        public Guid BookingGuid { get; set; }

        /// <summary>
        /// Has no ProtoMember tag, so it is not serialized and is rebuilt on each read. For
        /// example, SessionId 3 and User "bob" give "3_bob".
        /// </summary>
        public string ID
        {
            get { return SessionId.ToString() + "_" + User; }
        }
    }

    public class ClockInfo
    {
        public Guid BookingGuid { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string UserFullName { get; set; }
        public bool IsCurrentValidBooking { get; set; }
        public bool IsProviderAdmin { get; set; }

        /// <summary>
        /// A new instance starts with Guid.Empty and DateTime.MinValue instead of leaving them
        /// unset.
        /// </summary>
        public ClockInfo()
        {
            BookingGuid = Guid.Empty;
            StartTime = DateTime.MinValue;
            EndTime = DateTime.MinValue;
        }
    }
}
