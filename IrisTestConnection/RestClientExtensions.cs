/*
 * Executes a request and returns a typed response without throwing on bad content. Status,
 * response status, content and error fields are copied into a RestResponse<T>. Data is filled by
 * Newtonsoft only when the call had no error and the content passes a System.Text.Json parse; a
 * failed parse or a deserialization error is recorded in ErrorException and ErrorMessage instead.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace IrisTestConnection
{
    public static class RestClientExtensions
    {
        public static async Task<RestResponse<T>> ExecuteSafeAsync<T>(this RestClient client, RestRequest request)
        {
            var response = await client.ExecuteAsync(request);

            var output = new RestResponse<T>(request)
            {
                StatusCode = response.StatusCode,
                ResponseStatus = response.ResponseStatus,
                Content = response.Content,
                ErrorMessage = response.ErrorMessage,
                ErrorException = response.ErrorException
            };

            // A transport error leaves Data null and keeps the original error fields.
            if (response.ErrorException == null && string.IsNullOrEmpty(response.ErrorMessage))
            {
                if (IsValidJson(response.Content))
                {
                    try
                    {
                        output.Data = JsonConvert.DeserializeObject<T>(response.Content);
                    }
                    catch (Exception ex)
                    {
                        output.ErrorException = ex;
                        output.ErrorMessage = ex.Message;
                    }
                }
                else
                {
                    var notJsonEx = new Exception("Response content is not valid JSON.");
                    output.ErrorException = notJsonEx;
                    output.ErrorMessage = notJsonEx.Message;
                }
            }

            return output;
        }

        /// <summary>
        /// Null, empty or whitespace content counts as invalid; the parsed document is disposed at
        /// once, because only whether parsing succeeds matters.
        /// </summary>
        private static bool IsValidJson(string? jsonString)
        {
            if (string.IsNullOrWhiteSpace(jsonString))
                return false;
            try
            {
                using var jsonDoc = JsonDocument.Parse(jsonString);
                return true;
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }
    }
}
