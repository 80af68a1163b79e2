/*
 * Misuse settings for a booking: optional minute limits for early arrival, late arrival and
 * overrun, and a forced-logout flag.
 */
namespace IrisUserAgent.Entities
{
    public class MisuseInfo
    {
        public int? EarlyArrivalMinutes { get; set; }
        public int? LateArrivalMinutes { get; set; }
        public int? MaximumOverrunMinutes { get; set; }
        public bool IsForceLogout { get; set; }
    }
}
