/*
 * Sends a support file to a remote service in three steps. First, an init POST returns an upload
 * id, a storage URL, a base64 public key and a token. Next, the file bytes are encrypted locally
 * as a libsodium sealed box and PUT to that URL. Finally, a confirm POST with the id and token
 * returns a reference code. All requests share one static HttpClient whose source header is set by
 * Configure, and a static constructor preloads the native libsodium library before any encryption
 * runs. Both request helpers retry with exponential backoff, and UploadAsync turns thrown errors
 * into a null result.
 */
using NLog;
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Sodium;

namespace eZdravieServer
{
    /// <summary>
    /// Handles encrypted upload of support files to the support platform.
    /// The file is encrypted locally with curve25519xsalsa20poly1305 (libsodium sealed box)
    /// before being uploaded.
    /// </summary>
    internal static class SupportUploader
    {
        /// <summary>
        /// One client is reused for every request so its default headers apply everywhere. The
        /// five-minute timeout applies per request and surfaces as TaskCanceledException.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read once when the class initializes. A missing supportUploadUrl app setting falls back
        /// to the built-in value, and endpoint paths are appended directly after it.
        /// </summary>
        internal static readonly string ApiBaseUrl = System.Configuration.ConfigurationManager.AppSettings["supportUploadUrl"] ?? "https://support-upload.example";
        /// <summary>
        /// Counts retries, not attempts: each request helper makes up to four tries.
        /// </summary>
        private const int MaxRetries = 3;

        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        static SupportUploader()
        {
            // Load libsodium from the arch-specific subdirectory.
            string arch = IntPtr.Size == 8 ? "x64" : "x86";
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, so the library is taken
            // from the x64 or x86 folder beside the executable to match the process.
            string libPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arch, "libsodium.dll");

            if (File.Exists(libPath))
            {
                // Loading by full path puts the library into the process, so the Sodium wrapper's
                // later imports of libsodium by name resolve to this copy. A failure is only
                // logged with the Win32 error code, and encryption then fails later inside
                // UploadAsync.
                IntPtr handle = LoadLibrary(libPath);
                if (handle == IntPtr.Zero)
                    Logger.Warn("Failed to load libsodium from {0} (error {1})", libPath, Marshal.GetLastWin32Error());
            }
            else
            {
                Logger.Warn("libsodium not found at {0} - support upload encryption will fail", libPath);
            }
        }

        /// <summary>
        /// Configure the X-TALVATIX-SOURCE header once at startup.
        /// </summary>
        public static void Configure(string appName, string version)
        {
            // Removing before adding keeps a single header value if Configure runs more than once.
            // For example, appName "Server" and version "1.2" produce "Server-1.2".
            var headers = HttpClient.DefaultRequestHeaders;
            headers.Remove("X-TALVATIX-SOURCE");
            headers.Add("X-TALVATIX-SOURCE", $"{appName}-{version}");
        }

        /// <summary>
        /// Upload a file for support purposes.
        /// </summary>
        /// <param name="subject">Subject line / case description</param>
        /// <param name="filePath">Path to the file to upload</param>
        /// <param name="fileType">File type</param>
        /// <param name="identity">Optional user identity</param>
        /// <returns>Reference code or null on failure</returns>
        public static async Task<string> UploadAsync(string subject, string filePath, string fileType, string identity = null)
        {
            Logger.Info("Starting support upload: subject={0}, fileType={1}, file={2}", subject, fileType, filePath);

            try
            {
                // 1. Read the file
                byte[] plaintext = File.ReadAllBytes(filePath);
                Logger.Debug("File read: {0} bytes", plaintext.Length);

                // 2. Init upload - get upload URL and public key
                var initRequest = new InitRequest
                {
                    Subject = subject,
                    Identity = identity ?? "",
                    FileType = fileType,
                    FileSize = plaintext.Length,
                    ClientVersion = GetClientVersion()
                };

                var initResp = await PostJsonAsync<InitResponse>(
                    $"{ApiBaseUrl}/v1/upload/init",
                    initRequest
                ).ConfigureAwait(false);

                // PostJsonAsync returns null after a 4xx reply, or when the last retry still got a
                // 5xx, so both cases end the upload here.
                if (initResp == null)
                {
                    Logger.Error("Init request failed - no response");
                    return null;
                }

                Logger.Info("Upload initiated: uploadId={0}", initResp.UploadId);

                // 3. Encrypt locally with libsodium sealed box
                byte[] publicKey = Convert.FromBase64String(initResp.PublicKey);
                // A sealed box adds a 32-byte ephemeral public key and a 16-byte authenticator, so
                // a 1,000-byte file becomes 1,048 bytes. Only the holder of the matching private
                // key can open it.
                byte[] encrypted = SealedPublicKeyBox.Create(plaintext, publicKey);
                Logger.Debug("Encrypted: {0} -> {1} bytes", plaintext.Length, encrypted.Length);

                // 4. Upload with retry
                await UploadBlobAsync(initResp.UploadUrl, encrypted).ConfigureAwait(false);
                Logger.Info("Blob uploaded to storage");

                // 5. Confirm upload
                var confirmRequest = new ConfirmRequest
                {
                    UploadId = initResp.UploadId,
                    Token = initResp.Token
                };

                var confirmResp = await PostJsonAsync<ConfirmResponse>(
                    $"{ApiBaseUrl}/v1/upload/confirm",
                    confirmRequest
                ).ConfigureAwait(false);

                // A missing or negative confirm still returns the upload id, so a non-null result
                // can be either a reference or an upload id.
                if (confirmResp == null || !confirmResp.Success)
                {
                    Logger.Warn("Confirm request returned unsuccessful");
                    return initResp.UploadId; // upload blob exists, but confirm failed
                }

                Logger.Info("Upload confirmed: reference={0}", confirmResp.Reference);
                return confirmResp.Reference;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Support upload failed");
                return null;
            }
        }

        /// <summary>
        /// POST JSON with retry and exponential backoff
        /// </summary>
        private static async Task<T> PostJsonAsync<T>(string url, object payload) where T : class
        {
            // Serialized once and reused, since each attempt builds a fresh StringContent from the
            // same text.
            string json = JsonSerializer.Serialize(payload);

            for (int attempt = 0; attempt <= MaxRetries; attempt++)
            {
                try
                {
                    if (attempt > 0)
                    {
                        // Delays grow as 2^attempt seconds: 2, 4 and 8 seconds before retries one
                        // to three, 14 seconds of waiting at most on top of request time.
                        TimeSpan delay = TimeSpan.FromSeconds(Math.Pow(2, attempt));
                        Logger.Debug("Retry {0}/{1} after {2}s for {3}", attempt, MaxRetries, delay.TotalSeconds, url);
                        await Task.Delay(delay).ConfigureAwait(false);
                    }

                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (HttpResponseMessage response = await HttpClient.PostAsync(url, content).ConfigureAwait(false))
                    {
                        // The body is read before the status check so that error replies can be
                        // logged with their text.
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                        if (!response.IsSuccessStatusCode)
                        {
                            Logger.Warn("POST {0} returned {1}: {2}", url, (int)response.StatusCode, body);

                            // Retry on 5xx (server errors), fail on 4xx (client errors)
                            if ((int)response.StatusCode < 500) return null;
                            continue;
                        }

                        // Deserialization errors are not caught here and propagate to the caller.
                        // JSON names are matched through the JsonPropertyName attributes.
                        return JsonSerializer.Deserialize<T>(body);
                    }
                }
                catch (TaskCanceledException) when (attempt < MaxRetries)
                {
                    Logger.Warn("POST {0} timed out (attempt {1})", url, attempt + 1);
                }
                catch (HttpRequestException ex) when (attempt < MaxRetries)
                {
                    Logger.Warn(ex, "POST {0} failed (attempt {1})", url, attempt + 1);
                }
            }

            // Reached only when the final attempt received a 5xx reply, because every other
            // outcome of that attempt returns or throws.
            Logger.Error("POST {0} failed after {1} retries", url, MaxRetries);
            return null;
        }

        /// <summary>
        /// Upload the encrypted blob via PUT URL with retry
        /// </summary>
        private static async Task UploadBlobAsync(string uploadUrl, byte[] encrypted)
        {
            for (int attempt = 0; attempt <= MaxRetries; attempt++)
            {
                try
                {
                    if (attempt > 0)
                    {
                        TimeSpan delay = TimeSpan.FromSeconds(Math.Pow(2, attempt));
                        Logger.Debug("Upload retry {0}/{1} after {2}s", attempt, MaxRetries, delay.TotalSeconds);
                        await Task.Delay(delay).ConfigureAwait(false);
                    }

                    // A fresh content object wraps the same encrypted array on each attempt and is
                    // disposed with its request.
                    using (var content = new ByteArrayContent(encrypted))
                    {
                        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

                        using (HttpResponseMessage response = await HttpClient.PutAsync(uploadUrl, content).ConfigureAwait(false))
                        {
                            // A 4xx reply is thrown with a fixed message prefix that the first
                            // catch matches by text. Changing one without the other would turn
                            // client errors into retries.
                            if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
                            {
                                throw new HttpRequestException($"Blob upload rejected: {(int)response.StatusCode}");
                            }

                            // Other non-success codes, such as 5xx, throw here and are retried by
                            // the general catch.
                            response.EnsureSuccessStatusCode();
                            return;
                        }
                    }
                }
                catch (HttpRequestException ex) when (ex.Message.StartsWith("Blob upload rejected"))
                {
                    throw; // 4xx is not transient - caller handles this inside UploadAsync
                }
                catch (Exception ex) when (attempt < MaxRetries)
                {
                    Logger.Warn(ex, "Blob upload failed (attempt {0})", attempt + 1);
                }
            }

            throw new HttpRequestException("Blob upload failed after all retries");
        }

        /// <summary>
        /// Get client version string
        /// </summary>
        private static string GetClientVersion()
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return version?.ToString() ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Body of the init POST. The attributes fix the camelCase JSON names the service receives.
        /// </summary>
        private class InitRequest
        {
            [JsonPropertyName("subject")] public string Subject { get; set; }
            [JsonPropertyName("identity")] public string Identity { get; set; }
            [JsonPropertyName("fileType")] public string FileType { get; set; }
            [JsonPropertyName("fileSize")] public long FileSize { get; set; }
            [JsonPropertyName("clientVersion")] public string ClientVersion { get; set; }
        }

        /// <summary>
        /// UploadAsync reads the upload id, storage URL, base64 public key and token from this
        /// reply.
        /// </summary>
        private class InitResponse
        {
            [JsonPropertyName("uploadId")] public string UploadId { get; set; }
            [JsonPropertyName("uploadUrl")] public string UploadUrl { get; set; }
            [JsonPropertyName("publicKey")] public string PublicKey { get; set; }
            [JsonPropertyName("expiresIn")] public int ExpiresIn { get; set; }
            [JsonPropertyName("token")] public string Token { get; set; }
        }

        /// <summary>
        /// Sent to confirm that the blob is stored; the token is passed back exactly as init
        /// returned it.
        /// </summary>
        private class ConfirmRequest
        {
            [JsonPropertyName("uploadId")] public string UploadId { get; set; }
            [JsonPropertyName("token")] public string Token { get; set; }
        }

        /// <summary>
        /// A false Success or a null reply makes UploadAsync return the upload id instead of
        /// Reference.
        /// </summary>
        private class ConfirmResponse
        {
            [JsonPropertyName("success")] public bool Success { get; set; }
            [JsonPropertyName("reference")] public string Reference { get; set; }
        }
    }
}
