/*
 * Checks that an IRIS tenant can be reached and that a client ID and secret are accepted. Main
 * parses the options into a shared AppSettings. SetConfiguration then writes the proxy choice into
 * the executable's defaultProxy config section and builds the shared RestClient. A download of the
 * tenant's favicon serves as a reachability probe, and SendApiPing gets an OAuth token and pings
 * the resource. If a different API URL is given, the RestClient is replaced and the probe and ping
 * run again; any exception is printed and returns -1, a help request returns 1 and success returns
 * 0.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Configuration;
using CommandLine;
using IrisTestConnection.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace IrisTestConnection
{
    class Program
    {
        /// <summary>
        /// The bool? options stay null when omitted, so Main can tell an omitted flag from an
        /// explicit false when it decides whether to enable the proxy.
        /// </summary>
        public class Options
        {
            [Option('i', "id", Required = true, HelpText = "Client ID of resource.")]
            public string ClientId { get; set; }

            [Option('s', "secret", Required = true, HelpText = "Client secret of resource.")]
            public string ClientSecret { get; set; }

            [Option('u', "url", Required = false, HelpText = "Base URL of IRIS tenant (default: https://openiris.io).")]
            public string BaseUrl { get; set; }

            [Option('v', "api", Required = false, HelpText = "API URL of IRIS tenant.")]
            public string ApiUrl { get; set; }

            [Option('a', "autodetect", Required = false, HelpText = "Use auto-detection of proxy settings [example: -a true].")]
            public bool? AutoDetect { get; set; }

            [Option('b', "bypasslist", Required = false, HelpText = "Comma-separated list of IP ranges or domains for bypassing proxy [example: -b \"127.*,192.168.*,*.example.org\"].")]
            public string BypassList { get; set; }

            [Option('c', "script", Required = false, HelpText = "Script location for proxy (PAC).")]
            public string ScriptLocation { get; set; }

            [Option('d', "systemdefault", Required = false, HelpText = "Use system-default proxy settings from Internet Explorer [example: -d true].")]
            public bool? SystemDefault { get; set; }

            [Option('e', "proxyenabled", Required = false, HelpText = "Proxy is automatically enabled if any of the other proxy-specific arguments are provided (but can be overruled by this argument).")]
            public bool? ProxyEnabled { get; set; }

            [Option('p', "proxyaddress", Required = false, HelpText = "Proxy address.")]
            public string ProxyAddress { get; set; }
        }

        /// <summary>
        /// Replaced by SetConfigurationApi for the second check; the catch in Main reads its base
        /// URL to name the endpoint that failed.
        /// </summary>
        private static RestClient _restClient;
        private static AppSettings _appSettings;

        /// <summary>
        /// True only when the sole argument is --help; the parser reports a help request on the
        /// not-parsed path, and this flag keeps HandleParseError from turning it into an exception.
        /// </summary>
        private static bool _argsParserHelp;

        private static int Main(string[] args)
        {
            try
            {
                if (args.Length == 1)
                    _argsParserHelp = args[0].ToLower() == "--help";

                var result = Parser.Default.ParseArguments<Options>(args)
                .WithParsed(o =>
                {
                    _appSettings = new AppSettings();
                    if (!string.IsNullOrEmpty(o.BaseUrl))
                    {
                        var baseUrl = o.BaseUrl;
                        // Only one trailing slash is removed, so a value ending in "//" keeps one
                        // slash.
                        if (baseUrl.EndsWith("/"))
                            baseUrl = baseUrl.Remove(baseUrl.Length - 1);

                        _appSettings.IrisBaseUrl = baseUrl;
                    }
                    else
                        _appSettings.IrisBaseUrl = "https://openiris.io";
                    // The API URL has no default; when left null, Main skips the second check.
                    if (!string.IsNullOrEmpty(o.ApiUrl))
                    {
                        var apiUrl = o.ApiUrl;
                        if (apiUrl.EndsWith("/"))
                            apiUrl = apiUrl.Remove(apiUrl.Length - 1);

                        _appSettings.IrisApiUrl = apiUrl;
                    }
                    _appSettings.IrisClientId = o.ClientId;
                    _appSettings.IrisClientSecret = o.ClientSecret;
                    _appSettings.WebProxyAutoDetect = o.AutoDetect;
                    _appSettings.WebProxySystemDefault = o.SystemDefault;
                    if(!string.IsNullOrEmpty(o.BypassList))
                        _appSettings.WebProxyBypassList = o.BypassList;
                    if (!string.IsNullOrEmpty(o.ScriptLocation))
                        _appSettings.WebProxyScriptLocation = o.ScriptLocation;
                    if(!string.IsNullOrEmpty(o.ProxyAddress))
                        _appSettings.WebProxyAddress = o.ProxyAddress;
                    // An explicit -e value wins. Otherwise a given autodetect or systemdefault
                    // value, even false, or a non-empty address or script enables the proxy; a
                    // bypass list alone does not. Example: "-a false" with no address or script
                    // enables the proxy, and SaveDefaultProxySettings then throws "Wrong
                    // settings.".
                    if (o.ProxyEnabled != null)
                        _appSettings.WebProxyEnabled = o.ProxyEnabled.Value;
                    else if (_appSettings.WebProxyAutoDetect != null || _appSettings.WebProxySystemDefault != null ||
                        !string.IsNullOrEmpty(_appSettings.WebProxyAddress) || !string.IsNullOrEmpty(_appSettings.WebProxyScriptLocation))
                        _appSettings.WebProxyEnabled = true;
                }).WithNotParsed(errs =>
                {
                    // Throws for invalid arguments unless help was requested; the catch below
                    // turns that into a return of -1.
                    HandleParseError(errs);
                });

                // Reached only when help was requested, because other parse errors have already
                // thrown.
                if (result.Tag == ParserResultType.NotParsed)
                    return 1;

                // Must run before the checks, because it saves the proxy config and creates
                // _restClient.
                SetConfiguration(_appSettings);

                // AbsoluteUri adds a trailing slash when the path is empty, and
                // CheckAvailabilityWebsite trims it again.
                if (CheckAvailabilityWebsite(_restClient.Options.BaseUrl.AbsoluteUri))
                {
                    // SendApiPing either returns true or throws, so this message prints on every
                    // success.
                    if (SendApiPing(_restClient, _appSettings.IrisClientId, _appSettings.IrisClientSecret))
                        Console.WriteLine($"Successfully connected to {_restClient.Options.BaseUrl.AbsoluteUri}!");
                }
                else
                    throw new ApplicationException($"{_restClient.Options.BaseUrl.AbsoluteUri} cannot be reached.");
                
                // Runs only for a non-empty API URL that differs from the base URL, ignoring case;
                // both have already had one trailing slash trimmed.
                if (!string.IsNullOrEmpty(_appSettings.IrisApiUrl) && !_appSettings.IrisApiUrl.Equals(_appSettings.IrisBaseUrl, StringComparison.OrdinalIgnoreCase))
                {
                    // Reuses the proxy config already saved and replaces _restClient, so the
                    // probe, the ping and any error message after this point refer to the API URL.
                    SetConfigurationApi(_appSettings);

                    if (CheckAvailabilityWebsite(_restClient.Options.BaseUrl.AbsoluteUri))
                    {
                        if (SendApiPing(_restClient, _appSettings.IrisClientId, _appSettings.IrisClientSecret))
                            Console.WriteLine($"Successfully connected to {_restClient.Options.BaseUrl.AbsoluteUri}!");
                    }
                    else
                        throw new ApplicationException($"{_restClient.Options.BaseUrl.AbsoluteUri} cannot be reached.");
                }
            }
            catch (Exception e)
            {
                // Names the current client's URL when a client exists, then adds the exception
                // message and its inner message; for proxy rule violations the explanation is in
                // the inner exception.
                var exceptionMessage = string.Empty;
                if (_restClient != null)
                {
                    if (!string.IsNullOrEmpty(_restClient.Options?.BaseUrl?.AbsoluteUri))
                        exceptionMessage = $"Exception when connecting to {_restClient.Options.BaseUrl.AbsoluteUri}:" + Environment.NewLine;
                }
                exceptionMessage += e.Message;
                if (e.InnerException != null)
                    exceptionMessage += Environment.NewLine + e.InnerException.Message;

                Console.WriteLine(exceptionMessage);

                return -1;
            }

            return 0;
        }

        private static void HandleParseError(IEnumerable<Error> errs)
        {
            if (!_argsParserHelp)
                throw new ArgumentException("Invalid arguments detected!");
        }

        /// <summary>
        /// Proxy settings are saved and the section refreshed before WebRequest.DefaultWebProxy is
        /// read and handed to the client. The saved settings come from the static _appSettings,
        /// which is the same object Main passes in.
        /// </summary>
        private static void SetConfiguration(AppSettings appSettings)
        {
            SaveDefaultProxySettings(_appSettings);
            
            var restClientOptions = new RestClientOptions(appSettings.IrisBaseUrl);

            var proxy = WebRequest.DefaultWebProxy;
            if (proxy != null)
                restClientOptions.Proxy = proxy;
            
            _restClient = new RestClient(restClientOptions);
        }

        private static void SetConfigurationApi(AppSettings appSettings)
        {
            var restClientOptions = new RestClientOptions(appSettings.IrisApiUrl);

            var proxy = WebRequest.DefaultWebProxy;
            if (proxy != null)
                restClientOptions.Proxy = proxy;

            _restClient = new RestClient(restClientOptions);
        }

        /// <summary>
        /// Rewrites the system.net/defaultProxy section of the executable's config file from the
        /// settings and saves it. Every proxy field is first reset to Unspecified or null and the
        /// bypass list is cleared, so values saved by an earlier run do not carry over.
        /// </summary>
        private static void SaveDefaultProxySettings(AppSettings appSettings)
        {
            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            DefaultProxySection proxySection = config.GetSection("system.net/defaultProxy") as DefaultProxySection;

            proxySection.UseDefaultCredentials = true;

            proxySection.Proxy.UseSystemDefault = ProxyElement.UseSystemDefaultValues.Unspecified;
            proxySection.Proxy.AutoDetect = ProxyElement.AutoDetectValues.Unspecified;
            proxySection.Proxy.ProxyAddress = null;
            proxySection.Proxy.ScriptLocation = null;
            proxySection.Proxy.BypassOnLocal = ProxyElement.BypassOnLocalValues.Unspecified;

            proxySection.BypassList.Clear();

            // With the proxy disabled, only this flag and the reset values are saved.
            proxySection.Enabled = appSettings.WebProxyEnabled;
            if (appSettings.WebProxyEnabled)
            {
                // When systemdefault is true, autodetect true, an address or a script is rejected;
                // the throw happens before anything is saved.
                if (appSettings.WebProxySystemDefault != null && appSettings.WebProxySystemDefault.Value)
                {
                    if ((appSettings.WebProxyAutoDetect != null && appSettings.WebProxyAutoDetect.Value) ||
                        !string.IsNullOrEmpty(appSettings.WebProxyAddress) ||
                        !string.IsNullOrEmpty(appSettings.WebProxyScriptLocation))
                        throw new ArgumentException("Wrong settings.", new Exception("Autodetect, proxyaddress or script (PAC) are not allowed to be given, if systemdefault is enabled."));

                    proxySection.Proxy.UseSystemDefault = ProxyElement.UseSystemDefaultValues.True;
                }
                else
                {
                    // Without systemdefault, autodetect true is enough; otherwise an address or a
                    // script is required. Address and script may still be set next to autodetect,
                    // and each is parsed as a Uri, which throws on a malformed value.
                    if (appSettings.WebProxyAutoDetect != null && appSettings.WebProxyAutoDetect.Value)
                        proxySection.Proxy.AutoDetect = ProxyElement.AutoDetectValues.True;
                    else if (string.IsNullOrEmpty(appSettings.WebProxyAddress) && string.IsNullOrEmpty(appSettings.WebProxyScriptLocation))
                        throw new ArgumentException("Wrong settings.", new Exception("If systemdefault and autodetect have not been enabled, please provide either proxyaddress or script (PAC)."));

                    if (!string.IsNullOrEmpty(appSettings.WebProxyAddress))
                        proxySection.Proxy.ProxyAddress = new Uri(appSettings.WebProxyAddress);
                    if (!string.IsNullOrEmpty(appSettings.WebProxyScriptLocation))
                        proxySection.Proxy.ScriptLocation = new Uri(appSettings.WebProxyScriptLocation);
                }

                if (!string.IsNullOrEmpty(appSettings.WebProxyBypassList))
                {
                    // The bypass list is used only with a proxy address and without systemdefault;
                    // in the other cases it is ignored and a console note explains why.
                    var bypassList = true;
                    if ((appSettings.WebProxySystemDefault != null && appSettings.WebProxySystemDefault.Value) ||
                        string.IsNullOrEmpty(appSettings.WebProxyAddress))
                        bypassList = false;

                    if (bypassList)
                    {
                        var bypasses = appSettings.WebProxyBypassList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        if (bypasses.Count > 0)
                        {
                            foreach (var bypass in bypasses)
                            {
                                var bypassPattern = bypass.Trim();
                                if (!string.IsNullOrEmpty(bypassPattern))
                                {
                                    // Dots are escaped before * is replaced, so the dot inside the
                                    // inserted character class is not escaped again. Example:
                                    // "*.example.org" becomes ^[\w-\.]+\.example\.org$ and "127.*"
                                    // becomes ^127\.[\w-\.]+$.
                                    if (bypassPattern.Contains("."))
                                        bypassPattern = bypassPattern.Replace(".", @"\.");
                                    if (bypassPattern.Contains("*"))
                                        bypassPattern = bypassPattern.Replace("*", "[\\w-\\.]+");

                                    bypassPattern = string.Format("^{0}$", bypassPattern);
                                    proxySection.BypassList.Add(new BypassElement(bypassPattern));
                                }
                            }
                        }
                    }
                    else
                    {
                        if (appSettings.WebProxySystemDefault != null && appSettings.WebProxySystemDefault.Value)
                            Console.WriteLine("Provided bypasslist is ignored, because systemdefault is given.");
                        else if(string.IsNullOrEmpty(appSettings.WebProxyAddress))
                            Console.WriteLine("Provided bypasslist is ignored, because proxyaddress is not given.");
                    }
                }
            }

            // Modified mode with forceSaveAll writes the section to the file; RefreshSection makes
            // the next read of the section load the saved values instead of cached ones.
            config.Save(ConfigurationSaveMode.Modified, true);
            ConfigurationManager.RefreshSection("system.net/defaultProxy");
        }

        /// <summary>
        /// A successful download of the favicon path under the base URL counts as reachable. Any
        /// failure, including the 10-second timeout, prints the error and returns false instead of
        /// throwing. Example: a base ending in "/" is trimmed, and /Styles/images/favicon.ico is
        /// appended.
        /// </summary>
        private static bool CheckAvailabilityWebsite(string baseUrl)
        {
            var available = true;
            if (baseUrl.EndsWith("/"))
                baseUrl = baseUrl.Remove(baseUrl.Length - 1);

            using (var client = new WebClientShortTimeout())
            {
                try
                {
                    var url = baseUrl + "/Styles/images/favicon.ico";
                    client.DownloadData(url);
                }
                catch (Exception e)
                {
                    var exceptionMessage = e.Message;
                    if (e.InnerException != null)
                        exceptionMessage += Environment.NewLine + e.InnerException.Message;

                    Console.WriteLine(exceptionMessage);

                    available = false;
                }
            }

            return available;
        }

        private static bool SendApiPing(RestClient? restClient, string? clientId, string? clientSecret)
        {
            var request = new RestRequest();
            request.Method = Method.Get;
            // GetAccessToken runs here, before the ping request is sent, so token errors are
            // thrown from this line.
            request.AddHeader("Authorization", $"Bearer {GetAccessToken(restClient, clientId, clientSecret)}");
            request.Resource = "api/resources/{id}/ping";
            // The client ID fills {id} in the resource path and is URL-encoded.
            request.AddParameter("id", clientId, ParameterType.UrlSegment, true);

            var timeoutSeconds = 15;
            request.Timeout = new TimeSpan(0, 0, timeoutSeconds);

            var response = restClient.Execute(request);
            // 200 or 302 counts as success; any other status throws with the details, so the
            // method never returns false.
            if (response.StatusCode != System.Net.HttpStatusCode.OK && response.StatusCode != System.Net.HttpStatusCode.Found)
                throw new InvalidOperationException(GetErrorDetails(response));

            return true;
        }

        /// <summary>
        /// Requests a client-credentials token with scope "resources" from sts/oauth/token,
        /// relative to the current client's base URL, and blocks synchronously on the typed call. A
        /// 401 throws ArgumentException; any status other than 200 or 304 throws
        /// InvalidOperationException with the status, the details and any transport exception.
        /// </summary>
        private static string GetAccessToken(RestClient? restClient, string? clientId, string? clientSecret)
        {
            string scope = "resources";

            var request = new RestRequest("sts/oauth/token", Method.Post);

            request.AddHeader("accept", "application/json");
            // Because the request is a POST, these parameters are sent as form fields.
            request.AddParameter("grant_type", "client_credentials");
            request.AddParameter("client_id", clientId);
            request.AddParameter("client_secret", clientSecret);
            request.AddParameter("scope", scope);

            var response = restClient.ExecuteSafeAsync<Dictionary<string, string>>(request).GetAwaiter().GetResult();

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new System.ArgumentException("Invalid clientid, secret or domain!");

            if (response.StatusCode != System.Net.HttpStatusCode.OK &&
                response.StatusCode != System.Net.HttpStatusCode.NotModified)
            {
                if (response.ErrorException != null)
                    throw new InvalidOperationException($"{response.StatusCode} - {GetErrorDetails(response)}", response.ErrorException);
                
                throw new InvalidOperationException($"{response.StatusCode} - {GetErrorDetails(response)}");
            }

            // A successful status still fails when access_token is missing or empty.
            string value = GetDataFromResponse(response, "access_token");
            if (string.IsNullOrEmpty(value))
                throw new ApplicationException("The 'access_token' was not provided by 'sts/oauth/token' endpoint!");

            return value;
        }

        /// <summary>
        /// Prefers the typed dictionary; when deserialization left Data null, it parses Content
        /// with Newtonsoft and reads the key only from a JSON object. A missing key yields an empty
        /// string.
        /// </summary>
        private static string GetDataFromResponse(RestResponse<Dictionary<string, string>> restResponse, string key)
        {
            string data = string.Empty;
            if (restResponse.Data != null)
            {
                if (restResponse.Data.ContainsKey(key))
                    data = restResponse.Data[key];
            }
            else if (!string.IsNullOrEmpty(restResponse.Content))
            {
                var obj = JsonConvert.DeserializeObject(restResponse.Content);
                if (obj != null && obj is JObject objJson)
                {
                    if (objJson.ContainsKey(key))
                        data = objJson[key].Value<string>();
                }
            }

            return data;
        }

        /// <summary>
        /// Uses ErrorMessage, else StatusDescription, else "Unknown error", then appends the body
        /// after " - " when there is one. Example: status description Unauthorized with body {}
        /// gives "Unauthorized - {}".
        /// </summary>
        public static string GetErrorDetails(RestSharp.RestResponse response)
        {
            var details = string.Empty;

            if (!string.IsNullOrEmpty(response.ErrorMessage))
                details = response.ErrorMessage;
            else if (!string.IsNullOrEmpty(response.StatusDescription))
                details = response.StatusDescription;
            else
                details = "Unknown error";

            var content = string.Empty;
            if (!string.IsNullOrEmpty(response.Content))
                content = response.Content;

            if (!string.IsNullOrEmpty(content))
                return $"{details} - {content}";

            return details;
        }

        /// <summary>
        /// A WebClient whose requests time out after 10000 ms (10 s); only CheckAvailabilityWebsite
        /// uses it.
        /// </summary>
        private class WebClientShortTimeout : WebClient
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                var request = base.GetWebRequest(uri);
                request.Timeout = 10000;
                return request;
            }
        }
    }
}
