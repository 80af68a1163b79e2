/*
 * Tests how IrisAuthClient's non-public GetUserAsync and GetAuthLogAsync judge a tenant's answer,
 * using a local HttpListener as the tenant. The Ask helper starts the listener, calls the chosen
 * method by reflection and awaits its task. Before stopping the listener it waits for the listener
 * to finish serving. Each answer is the JSON of a prepared object, encrypted with the same key the
 * client decrypts with. The test compares the keys passed to the method with those inside the
 * answer: matching keys give the object, mismatched keys throw ApplicationException.
 */
using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using IrisProtectedConfigurationProvider;
using IrisUserAgent.Entities;
using IrisUserAgent.Iris;
using Newtonsoft.Json;
using Xunit;

namespace IrisUserAgent.Tests
{
    /// <summary>The checks of IrisAuthClient on what a tenant answers about a sign-in.</summary>
    public class IrisAuthClientTest
    {
        /// <summary>Serves a token and, for every other request, the encrypted answer.</summary>
        private static async Task<T> Ask<T>(string method, object answer, params object[] args)
        {
            int port = IrisStandIn.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            var serving = Task.Run(() =>
            {
                // Exactly two requests are served, one token and one data request, so every call
                // through Ask must make both or the serving task blocks in GetContext.
                for (int i = 0; i < 2; i++)
                {
                    var context = listener.GetContext();
                    // A path containing "oauth" gets a fixed token reply; any other path gets the
                    // encrypted answer, whatever the request asked for.
                    string body = context.Request.Url.AbsolutePath.Contains("oauth") ? "{\"access_token\": \"t\", \"expires_in\": \"60\"}"
                        : SimpleCryptography.Encrypt(JsonConvert.SerializeObject(answer), "CHANGE_ME_KEY");
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            try
            {
                // Both URL arguments point at the same listener, so token and data requests reach
                // the same port.
                var client = new IrisAuthClient($"http://localhost:{port}", $"http://localhost:{port}", IrisStandIn.ResourceId, IrisStandIn.Secret, 5);
                // The lookup uses NonPublic | Instance, so it only finds non-public instance
                // methods; the returned object is cast to the task of the expected result type.
                var result = (Task<T>)typeof(IrisAuthClient).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(client, args);
                return await result;
            }
            finally
            {
                // Awaiting the serving task in finally keeps the listener open until both replies
                // are written, even when the call threw.
                await serving;
                listener.Stop();
            }
        }

        [Fact]
        public async Task AcceptsOnlyAnswersForItsOwnKeys()
        {
            // Fresh GUIDs per run, so only the values passed in the arguments can match the
            // answer's keys.
            Guid booking = Guid.NewGuid(), key = Guid.NewGuid(), authKey = Guid.NewGuid();
            var user = new UserDTO { Id = 1, Email = "jane.doe@example.org", SecurityKey = key };
            Assert.Equal("jane.doe@example.org", (await Ask<UserDTO>("GetUserAsync", user, booking, key)).Email);
            // Same answer, but the security key passed in differs from the user's SecurityKey, so
            // the user is rejected.
            await Assert.ThrowsAsync<ApplicationException>(() => Ask<UserDTO>("GetUserAsync", user, booking, Guid.NewGuid()));

            var booked = new AuthLogDTO { AuthKey = authKey, User = user, Booking = new ResourceBookingRecordDTO { Id = 5 } };
            Assert.Equal(5, (await Ask<AuthLogDTO>("GetAuthLogAsync", booked, authKey, key)).Booking.Id);
            // Here the auth key passed in differs from the log's AuthKey while the security key
            // still matches.
            await Assert.ThrowsAsync<ApplicationException>(() => Ask<AuthLogDTO>("GetAuthLogAsync", booked, Guid.NewGuid(), key));
            // signed in, but neither booked nor provider admin: not done yet
            Assert.Null(await Ask<AuthLogDTO>("GetAuthLogAsync", new AuthLogDTO { AuthKey = authKey, User = user }, authKey, key));
        }
    }
}
