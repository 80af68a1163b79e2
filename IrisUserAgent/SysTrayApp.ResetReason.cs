/*
 * Private enum with four reset reasons for SysTrayApp, numbered explicitly from 0 to 3.
 */
using System.Windows.Forms;

namespace IrisUserAgent
{
    public partial class SysTrayApp : Form
    {
        private enum ResetReason
        {
            ByException = 0,
            ByPostponeFinished = 1,
            ByEndSession = 2,
            ByWrongBooking = 3
        }
    }
}
