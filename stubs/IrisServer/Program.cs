// Stand-in for an IRIS tenant (booking system with a web API and a sign-in page), which cannot be had here.
// Serves only what the IRIS User Agent, IrisTestConnection and the watchdog call, computed from a data file
// of resources, users and bookings and from the clock. Its sign-in page is a plain stand-in: a person signs in
// as a user of the data file from the command line:  curl -X POST "http://localhost:PORT/auth/signin?email=...[&book=MINUTES]"
// Usage: mono IrisServer.exe PORT DATAFILE.json     Every request is logged on stdout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IrisProtectedConfigurationProvider;

namespace IrisServer
{
    public class Misuse
    {
        public int? EarlyArrivalMinutes { get; set; }
        public int? LateArrivalMinutes { get; set; }
        public int? MaximumOverrunMinutes { get; set; }
        public bool IsForceLogout { get; set; }
    }

    public class Resource
    {
        public Guid Id { get; set; }
        public string Secret { get; set; }
        public string Name { get; set; }
    }

    public class User
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int OrganizationId { get; set; }
        public bool IsProviderAdmin { get; set; }
    }

    public class Booking
    {
        public int Id { get; set; }
        public Guid Guid { get; set; }
        public Guid Resource { get; set; }
        public int UserId { get; set; }
        public int? OperatorId { get; set; }
        /// <summary>Minutes relative to the server's start, or a date and time.</summary>
        public JToken Start { get; set; }
        public JToken End { get; set; }
        public Misuse MisuseInfo { get; set; }
        [JsonIgnore] public DateTime StartTime { get; set; }
        [JsonIgnore] public DateTime EndTime { get; set; }
    }

    public class Data
    {
        public List<Resource> Resources { get; set; } = new List<Resource>();
        public List<User> Users { get; set; } = new List<User>();
        public List<Booking> Bookings { get; set; } = new List<Booking>();
    }

    public static class Program
    {
        private const string _privateKey = "CHANGE_ME_KEY";
        private static readonly object _lock = new object();
        private static Data _data;
        private static readonly Dictionary<string, Guid> _tokens = new Dictionary<string, Guid>();
        private static readonly HashSet<Guid> _openBtokens = new HashSet<Guid>();
        private static readonly Dictionary<Guid, Guid> _openRtokens = new Dictionary<Guid, Guid>();
        private static readonly Dictionary<Guid, int> _signedInBookings = new Dictionary<Guid, int>();
        private static readonly Dictionary<Guid, int> _signedInAuthLogs = new Dictionary<Guid, int>();

        public static void Main(string[] args)
        {
            DateTime started = DateTime.Now;
            _data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(args[1]));
            foreach (var booking in _data.Bookings)
            {
                booking.StartTime = ToTime(booking.Start, started);
                booking.EndTime = ToTime(booking.End, started);
            }
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{args[0]}/");
            listener.Start();
            Log($"IRIS stand-in listening on http://localhost:{args[0]}/ with {_data.Resources.Count} resources, {_data.Users.Count} users, {_data.Bookings.Count} bookings");
            while (true)
            {
                var context = listener.GetContext();
                System.Threading.Tasks.Task.Run(() => Handle(context));
            }
        }

        private static DateTime ToTime(JToken value, DateTime started)
        {
            return value.Type == JTokenType.Date ? value.Value<DateTime>() : started.AddMinutes(value.Value<double>());
        }

        private static void Log(string line)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");
            Console.Out.Flush();
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status = 200;
            string body, contentType = "application/json";
            try
            {
                lock (_lock)
                {
                    (status, body, contentType) = Route(request);
                }
            }
            catch (Exception ex)
            {
                (status, body, contentType) = (500, ex.Message, "text/plain");
            }
            Log($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status}");
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static (int, string, string) Json(object value) => (200, JsonConvert.SerializeObject(value), "application/json");
        private static (int, string, string) Text(int status, string text) => (status, text, "text/plain");
        private static (int, string, string) Html(string title, string text) =>
            (200, $"<html><head><title>{title}</title></head><body><h1>{title}</h1><p>{text}</p></body></html>", "text/html");

        private static (int, string, string) Route(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            var query = request.QueryString;
            DateTime now = DateTime.Now;
            Match m;

            // This stub answers the favicon path with the fixed text "ico" under an icon content
            // type, not with icon data.
            if (path == "/Styles/images/favicon.ico")
                return (200, "ico", "image/x-icon");
            if (path == "/sts/oauth/token" && request.HttpMethod == "POST")
            {
                var form = System.Web.HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                var resource = _data.Resources.FirstOrDefault(p => p.Id.ToString() == form["client_id"] && p.Secret == form["client_secret"]);
                if (form["grant_type"] != "client_credentials" || resource == null)
                    return Text(401, "invalid_client");
                string token = Guid.NewGuid().ToString("N");
                _tokens[token] = resource.Id;
                // Tokens issued here stay valid for the whole life of the process and are never
                // expired, although the response advertises expires_in of 3600 seconds, after
                // which an OAuth server rejects the token.
                return Json(new { access_token = token, token_type = "Bearer", expires_in = "3600" });
            }
            if (path == "/auth" && query["btoken"] != null)
            {
                var bookingGuid = new Guid(SimpleCryptography.Decrypt(query["btoken"], _privateKey));
                _openBtokens.Add(bookingGuid);
                var booking = _data.Bookings.First(p => p.Guid == bookingGuid);
                return Html("IRIS sign-in", $"Sign in to IRIS for the booking {booking.StartTime:dd.MM.yyyy HH:mm} - {booking.EndTime:HH:mm} of {Name(User(booking.UserId))}.");
            }
            if (path == "/auth" && query["rtoken"] != null)
            {
                var parts = SimpleCryptography.Decrypt(query["rtoken"], _privateKey).Split('_');
                _openRtokens[new Guid(parts[1])] = new Guid(parts[0]);
                return Html("IRIS sign-in", $"Sign in to IRIS and book the resource {Resource(new Guid(parts[0])).Name}.");
            }
            if (path == "/auth/signin" && request.HttpMethod == "POST")
                return SignIn(query["email"], query["book"], now);
            if ((m = Regex.Match(path, "^/timeline/([^/]+)$")).Success)
            {
                var resourceId = new Guid(m.Groups[1].Value);
                var lines = _data.Bookings.Where(p => p.Resource == resourceId).OrderBy(p => p.StartTime)
                    .Select(p => $"{p.StartTime:dd.MM.yyyy HH:mm} - {p.EndTime:HH:mm} {Name(User(p.UserId))}");
                return Html($"Timeline of {Resource(resourceId).Name}", string.Join("<br/>", lines));
            }
            if (path == "")
                return Html("IRIS", "Welcome to IRIS.");

            if (!path.StartsWith("/api/"))
                return Text(404, "Not found");
            string authorization = request.Headers["Authorization"] ?? string.Empty;
            if (!authorization.StartsWith("Bearer ") || !_tokens.TryGetValue(authorization.Substring(7), out Guid client))
                return Text(401, "Unauthorized");

            if ((m = Regex.Match(path, "^/api/resources/([^/]+)(/[a-z]+)?$")).Success)
            {
                var resourceId = new Guid(m.Groups[1].Value);
                var bookings = _data.Bookings.Where(p => p.Resource == resourceId).OrderBy(p => p.StartTime).ToList();
                var current = bookings.Where(p => p.StartTime <= now && p.EndTime > now).ToList();
                var next = bookings.Where(p => p.StartTime > now).ToList();
                switch (m.Groups[2].Value)
                {
                    case "": return Json(new { Id = resourceId, Resource(resourceId).Name });
                    case "/ping": return Json(true);
                    case "/currentbooking": return Json(current.Select(ToDto).FirstOrDefault());
                    case "/currentbookings": return Json(current.Select(ToDto));
                    case "/nextbooking": return Json(next.Select(ToDto).FirstOrDefault());
                    case "/nextbookings": return Json(next.Select(ToDto));
                    case "/admins": return Text(200, SimpleCryptography.Encrypt(JsonConvert.SerializeObject(_data.Users.Where(p => p.IsProviderAdmin).Select(p => p.Email)), _privateKey));
                }
            }
            if ((m = Regex.Match(path, "^/api/users/([0-9]+)$")).Success)
                return User(int.Parse(m.Groups[1].Value)) is User user ? Json(ToDto(user, Guid.Empty)) : Text(404, "User not found");
            if ((m = Regex.Match(path, "^/api/bookings/([^/]+)(/[a-z]+)?$")).Success)
            {
                var booking = _data.Bookings.FirstOrDefault(p => p.Guid == new Guid(m.Groups[1].Value));
                if (booking == null)
                    return Text(404, "Booking not found");
                switch (m.Groups[2].Value)
                {
                    case "": return Json(ToDto(booking));
                    case "/endnow":
                        if (query["byAgent"] == null && booking.EndTime <= now)
                            return Text(403, "The booking has already ended.");
                        if (query["byAgent"] == null && booking.StartTime.AddMinutes(3) > now)
                            return Text(403, "The session can only be ended 3 minutes after the start of the booking.");
                        booking.EndTime = booking.EndTime < now ? booking.EndTime : now;
                        return Json(true);
                    case "/sendemailexpired": return Json(true);
                    case "/insertlog":
                        return query["checkended"] != null && booking.EndTime <= now ? Text(410, "The booking has ended.") : Json(true);
                    case "/getauthuser":
                        return _signedInBookings.TryGetValue(booking.Guid, out int userId)
                            ? Text(200, SimpleCryptography.Encrypt(JsonConvert.SerializeObject(ToDto(User(userId), new Guid(query["key"]))), _privateKey))
                            : Text(200, string.Empty);
                }
            }
            if ((m = Regex.Match(path, "^/api/authlogs/([^/]+)/getauthuser$")).Success)
            {
                var authKey = new Guid(m.Groups[1].Value);
                if (!_signedInAuthLogs.TryGetValue(authKey, out int userId))
                    return Text(200, string.Empty);
                var booking = _data.Bookings.FirstOrDefault(p => p.Resource == _openRtokens[authKey] && p.StartTime <= now && p.EndTime > now
                    && (p.UserId == userId || p.OperatorId == userId));
                var authLog = new { AuthKey = authKey, User = ToDto(User(userId), new Guid(query["key"])), Booking = booking == null ? null : ToDto(booking), booking?.MisuseInfo };
                return Text(200, SimpleCryptography.Encrypt(JsonConvert.SerializeObject(authLog), _privateKey));
            }
            return Text(404, "Not found");
        }

        /// <summary>Signs a user in on every sign-in page that is open for one of their bookings, or for a resource (optionally booking it now).</summary>
        private static (int, string, string) SignIn(string email, string book, DateTime now)
        {
            var user = _data.Users.FirstOrDefault(p => string.Equals(p.Email, email, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                return Text(404, $"No user with e-mail {email}.");
            var signedIn = new List<string>();
            foreach (var bookingGuid in _openBtokens.ToList())
            {
                var booking = _data.Bookings.First(p => p.Guid == bookingGuid);
                if (booking.UserId == user.Id || booking.OperatorId == user.Id)
                {
                    _signedInBookings[bookingGuid] = user.Id;
                    _openBtokens.Remove(bookingGuid);
                    signedIn.Add($"booking {bookingGuid}");
                }
            }
            foreach (var rtoken in _openRtokens.Where(p => !_signedInAuthLogs.ContainsKey(p.Key)).ToList())
            {
                if (!string.IsNullOrEmpty(book))
                {
                    _data.Bookings.Add(new Booking
                    {
                        Id = _data.Bookings.Count + 1, Guid = Guid.NewGuid(), Resource = rtoken.Value, UserId = user.Id,
                        StartTime = now.AddSeconds(-1), EndTime = now.AddMinutes(double.Parse(book)),
                    });
                }
                _signedInAuthLogs[rtoken.Key] = user.Id;
                signedIn.Add($"resource {rtoken.Value}");
            }
            Log($"{user.Email} signed in for: {(signedIn.Count > 0 ? string.Join(", ", signedIn) : "nothing open")}");
            return Text(200, $"Signed in as {user.Email} for: {string.Join(", ", signedIn)}");
        }

        private static Resource Resource(Guid id) => _data.Resources.First(p => p.Id == id);
        private static User User(int id) => _data.Users.FirstOrDefault(p => p.Id == id);
        private static string Name(User user) => user == null ? string.Empty : $"{user.FirstName} {user.LastName}";

        private static object ToDto(User user, Guid securityKey) => new
        {
            user.Id, user.FirstName, user.LastName, user.Email, Organization = new { Id = user.OrganizationId },
            user.IsProviderAdmin, IsLocal = false, SecurityKey = securityKey,
        };

        private static object ToDto(Booking booking) => new
        {
            booking.Id, Start = booking.StartTime, End = booking.EndTime, booking.UserId, booking.OperatorId,
            ResourceId = _data.Resources.FindIndex(p => p.Id == booking.Resource) + 1, BookingGuid = booking.Guid,
            Organization = new { Id = User(booking.UserId)?.OrganizationId ?? 0 }, booking.MisuseInfo,
        };
    }
}
