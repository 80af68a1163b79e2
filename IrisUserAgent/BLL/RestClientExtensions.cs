/*
 * Runs a RestSharp request and hands back a typed response instead of throwing for bad content.
 * Status, content and error fields are copied across, and the body is deserialized with
 * Newtonsoft.Json only when the transport reported no error and the content passes
 * Utilities.IsValidJson. Invalid JSON or a failed deserialization is recorded in ErrorException
 * and ErrorMessage, and Data keeps its default value.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace IrisUserAgent.BLL
{
    public static class RestClientExtensions
    {
        public static async Task<RestResponse<T>> ExecuteSafeAsync<T>(this RestClient client, RestRequest request)
        {
            // Execute request
            RestResponse response = await client.ExecuteAsync(request);

            // Transform response to generic ('typed') RestResponse
            RestResponse<T> typedResponse = new RestResponse<T>(request)
            {
                StatusCode = response.StatusCode,
                ResponseStatus = response.ResponseStatus,
                Content = response.Content,
                ErrorMessage = response.ErrorMessage,
                ErrorException = response.ErrorException,
            };

            // When the request itself failed, the copied error fields are returned unchanged and
            // no parsing is tried, so callers must check ErrorException or ErrorMessage before
            // using Data.
            if ((response.ErrorException == null) && (string.IsNullOrEmpty(response.ErrorMessage)))
            {
                // No errors - check for valid JSON
                if (Utilities.IsValidJson(response.Content))
                {
                    // All good - deserialize Json
                    try
                    {
                        typedResponse.Data = JsonConvert.DeserializeObject<T>(response.Content);
                    }
                    catch (Exception ex)
                    {
                        typedResponse.ErrorException = ex;
                        typedResponse.ErrorMessage = ex.Message;
                    }
                }
                else
                {
                    // Invalid JSON - throw error
                    var exInvalidJson = new Exception("Response content is not valid JSON.");
                    typedResponse.ErrorException = exInvalidJson;
                    typedResponse.ErrorMessage = exInvalidJson.Message;
                }
            }

            return typedResponse;
        }
    }
}
