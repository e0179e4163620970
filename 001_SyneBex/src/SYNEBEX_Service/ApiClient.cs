using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Collections.Generic;

namespace SYNEBEX_Service
{
    /// <summary>
    /// One static client is shared, so Configure and the auth setters affect every caller.
    /// </summary>
    internal static class ApiClient
    {
        // Reused for all requests. Reuses one connection pool and avoids any socket exhaustion.
        static readonly HttpClient _http = new HttpClient();

        public static void Configure(string baseUrl, int timeoutSeconds = 30)
        {
            // BaseAddress lets every call below use a short relative path.
            // The trailing slash is required for this relative-path joining to behave as expected.
            _http.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
            // HttpClient throws if BaseAddress or Timeout is changed after its first request, so
            // Configure must run before any call.
            _http.Timeout = System.TimeSpan.FromSeconds(timeoutSeconds);
        }

        public static void SetBearerToken(string token)
        {
            // Sends "Authorization: Bearer <token>" on every request.
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        public static void SetBasicAuth(string username, string password)
        {
            // Basic auth is "user:password" in UTF-8 then base64, and it replaces any bearer token
            // set before.
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", encoded);
        }


        public static string Get(string relativeUrl)
        {
            try
            {
                // .Result blocks the calling thread until the response arrives.
                HttpResponseMessage response = _http.GetAsync(relativeUrl).Result;
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().Result;
            }
            catch (Exception ex)
            {
                // Errors come back as text starting with "Error: ", so callers must tell them from
                // a response body.
                return "Error: " + ex.Message;
            }
        }

        public static string PostJson(string relativeUrl, string jsonBody)
        {
            try
            {
                StringContent content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                HttpResponseMessage response = _http.PostAsync(relativeUrl, content).Result;
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().Result;
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        public static string PostForm(string relativeUrl, Dictionary<string, string> fields)
        {
            try
            {
                // The fields are sent as application/x-www-form-urlencoded.
                FormUrlEncodedContent content = new FormUrlEncodedContent(fields);
                HttpResponseMessage response = _http.PostAsync(relativeUrl, content).Result;
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().Result;
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        // Same GET, but returns the raw bytes instead of a string, for responses that are
        // not text. Returns NULL on failure, so the caller can fall back to a default.
        public static byte[] GetBytes(string relativeUrl)
        {
            try
            {
                HttpResponseMessage response = _http.GetAsync(relativeUrl).Result;
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsByteArrayAsync().Result;
            }
            catch
            {
                // All failures, including non-success status codes, return null.
                return null;
            }
        }
    }
}
