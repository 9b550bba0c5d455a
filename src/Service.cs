/*
 * Talks to the catalogue service over HTTP and keeps the sign-in token both in memory and in a
 * file under the user's application-data folder. ReadToken loads that file into the shared Token
 * field, and SaveToken sets the field and writes or deletes the file. Request sends Token as a
 * bearer header when asked to, and chooses GET or POST by whether a JSON body is given. It reads
 * the answer in 64 KiB chunks under a byte cap, and turns a failed status into a ServiceError that
 * carries the status and the service's error text. Json wraps Request for JSON answers of at most
 * 1 MiB.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelreTix
{
    sealed class ServiceError : Exception
    {
        /// <summary>
        /// HTTP status code of the failed answer, for example 404.
        /// </summary>
        internal readonly int Status;
        internal ServiceError(int status, string message) : base(message) { Status = status; }
    }

    // The catalogue service's HTTP client and the stored sign-in.
    static class Service
    {
        /// <summary>
        /// Bearer token that Request sends when auth is true; null when no sign-in is stored.
        /// </summary>
        internal static string Token;
        /// <summary>
        /// Exactly forty lowercase hex digits, the length of a SHA-1 digest written in hex.
        /// </summary>
        internal static readonly Regex HashPattern = new Regex("^[0-9a-f]{40}$");
        /// <summary>
        /// One client is shared by every request rather than made per call.
        /// </summary>
        static readonly HttpClient client = new HttpClient();
        static string TokenFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.Create), "VelreTix", "token");

        internal static void ReadToken()
        {
            var file = TokenFile;
            // Trim drops a trailing newline left in the file; a missing file leaves Token null.
            Token = File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }

        // Answers whether the file was written; when not, the token lasts this run only.
        internal static bool SaveToken(string token)
        {
            Token = token;
            var file = TokenFile;
            try
            {
                // A null token signs out by deleting the file. A missing file is not an error, but
                // a missing folder throws DirectoryNotFoundException, an IOException, so the
                // method answers false.
                if (token == null) File.Delete(file);
                else { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, token); }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
        }

        internal static string VerificationUrl(string code, string verificationUri) => verificationUri + "?code=" + Uri.EscapeDataString(code);

        /// <summary>
        /// 1 &lt;&lt; 20 is a cap of 1,048,576 bytes.
        /// </summary>
        internal static async Task<JObject> Json(string path, JObject body, bool auth, CancellationToken token) =>
            JObject.Parse(Encoding.UTF8.GetString(await Request(path, body, auth, 1 << 20, token)));

        // GET without a body, POST of the JSON body with one; an answer longer than maxBytes is not read whole.
        internal static async Task<byte[]> Request(string path, JObject body, bool auth, long maxBytes, CancellationToken token)
        {
            // The server address is read on every call, so changing the variable redirects the
            // next request.
            var server = Environment.GetEnvironmentVariable("VELRETIX_SERVER") ?? "https://songs.rhythm-hub.example";
            var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, server.TrimEnd('/') + path);
            if (body != null) request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            if (auth) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
            using (var stream = await response.Content.ReadAsStreamAsync())
            {
                var data = new MemoryStream();
                var buffer = new byte[65536];
                // Each chunk is checked before it is written, so the cap also holds for error
                // bodies. With maxBytes 100, a first read of 4096 bytes gives 0 + 4096 > 100 and
                // throws before anything is kept.
                for (int read; (read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0; data.Write(buffer, 0, read))
                    if (data.Length + read > maxBytes) throw new InvalidDataException("Ответ сервера слишком большой.");
                if (response.IsSuccessStatusCode) return data.ToArray();
                string error = null;
                // An error body that is not JSON is ignored. So is one without an "error" key. In
                // both cases the message falls back to the reason phrase, such as "Not Found".
                try { error = (string)JObject.Parse(Encoding.UTF8.GetString(data.ToArray()))["error"]; }
                catch (JsonException) { }
                throw new ServiceError((int)response.StatusCode, error ?? response.ReasonPhrase);
            }
        }
    }
}
