/*
 * Holds the connection and proxy settings that Main fills from command-line options. The nullable
 * proxy flags keep "not given" apart from false, which decides whether the proxy is enabled.
 */
namespace IrisTestConnection.Entities
{
    public class AppSettings
    {
        public string IrisBaseUrl { get; set; }
        public string? IrisApiUrl { get; set; }
        public string IrisClientId { get; set; }
        public string IrisClientSecret { get; set; }
        public string? WebProxyAddress { get; set; }
        public bool WebProxyEnabled { get; set; }
        public bool? WebProxyAutoDetect { get; set; }
        public bool? WebProxySystemDefault { get; set; }
        public string? WebProxyBypassList { get; set; }
        public string? WebProxyScriptLocation { get; set; }
    }
}
