/*
 * Groups a remote application version, the download root URL, an optional proxy and optional
 * release notes for an update download.
 */
using System.Net;

namespace IrisUserAgent.Entities
{
    public class DownloadSettings
    {
        public string AppVersionRemote { get; set; }
        public string DownloadRootUrl { get; set; }
        public IWebProxy WebProxy { get; set; }

        /// <summary>
        /// Optional release notes.
        /// </summary>
        public string ReleaseNotes { get; set; }
    }
}
