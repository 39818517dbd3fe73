/*
 * Sends HTTP requests to a synchronization server whose address comes from app settings, and
 * switches once per process to an alternative server when a send throws. Send builds one
 * HttpClient on first use and blocks on SendAsync. That client's handler gzip-compresses larger
 * POST bodies through GzipContent. On a transport failure Send rebuilds the client and a copy of
 * the request for the second server. The static _usedAlternative flag is shared by all instances,
 * so after the first switch every new client targets the alternative address. Each response then
 * passes through CheckResponse, which turns error statuses into exceptions.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.IO;
using System.Threading;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Dorlevex.ClientShared
{
    class GisServiceAnonymousHttpClient
    {
        /// <summary>
        /// Runs once before the class is first used and changes process-wide ServicePointManager
        /// settings, so they also apply to any other HTTP code in the process. The callback accepts
        /// a server certificate only when there are no SSL policy errors.
        /// </summary>
        static GisServiceAnonymousHttpClient()
        {
            ServicePointManager.ServerCertificateValidationCallback +=
                (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
            ServicePointManager.CheckCertificateRevocationList = false;                        
            ServicePointManager.Expect100Continue = false;
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (Exception)
            {
                //У .NET Framework меньше версии 4.5 нет поддержки Tls 1.1 и 1.2
            }
        }

        private static bool _usedAlternative = false;

        /// <summary>
        /// Read only when CreateHttpClient runs, so a client keeps the address chosen at that
        /// moment. SIT mode is checked before the fallback flag, so in SIT mode the retry after a
        /// failure goes to the same SIT address. Each setting falls back to a built-in address when
        /// it is absent.
        /// </summary>
        private string SyncServer
        {
            get
            {
                if (_sit)
                    return ConfigurationManager.AppSettings["SitServer"] ?? "https://sit.update-server.example";
                if (!_usedAlternative)
                    return ConfigurationManager.AppSettings["SyncServer"] ?? "https://sync.update-server.example";
                return ConfigurationManager.AppSettings["AlternativeSyncServer"] ?? "https://sync2.update-server.example";
            }
        }

        private readonly bool _sit;
        private readonly Action<Exception> _exceptionLogAction;

        public GisServiceAnonymousHttpClient(Action<Exception> exceptionLogAction, bool sit)
        {
            _exceptionLogAction = exceptionLogAction;
            _sit = sit;
        }

        protected virtual HttpClientHandler CreateHttpMessageHandler()
        {
            return new GzipCompressingHandler();
        }

        protected virtual HttpClient CreateHttpClient()
        {
            var client = new HttpClient(CreateHttpMessageHandler())
            {
                BaseAddress = new Uri(SyncServer),
                MaxResponseContentBufferSize = 1073741824,
                Timeout = TimeSpan.FromMinutes(30)
            };
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));
            client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            return client;
        }

        protected virtual void BeforeSend(HttpRequestMessage request)
        {
            // do nothing
        }

        /// <summary>
        /// Created on the first Send and reused after that; it is replaced only when switching to
        /// the alternative server.
        /// </summary>
        protected HttpClient _httpClient;

        /// <summary>
        /// Only exceptions from SendAsync trigger the switch to the alternative server. Error
        /// status codes are handled by CheckResponse after the try and never cause a retry. When
        /// the retry also fails, or the switch was already used, the innermost inner exception is
        /// wrapped in an ApplicationException. That way the reported cause is the root error, not
        /// the AggregateException from .Result.
        /// </summary>
        public HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            BeforeSend(request);
            if (_httpClient == null)
                _httpClient = CreateHttpClient();
            HttpResponseMessage response = null;
            Exception exception = null;
            try
            {
                response = _httpClient.SendAsync(request, cancellationToken).Result;
            }
            catch (Exception ex)
            {
                _exceptionLogAction?.Invoke(ex);

                if (!_usedAlternative) // Если исходный сервер не ответил, пробуем подключиться к дополнительному
                {
                    _usedAlternative = true;
                    _httpClient = CreateHttpClient();
                    request = RecreateRequest(request);
                    try
                    {
                        response = _httpClient.SendAsync(request, cancellationToken).Result;
                    }
                    catch (Exception ex2)
                    {
                        exception = ex2;
                    }
                }
                else
                {
                    exception = ex;
                }
            }
            if (exception != null)
            {
                while (exception.InnerException != null)
                {
                    exception = exception.InnerException;
                }
                throw new ApplicationException("Ошибка подключения к серверу интеграции. Проверьте наличие интернет-соединения.", exception);
            }
            CheckResponse(response);
            return response;
        }

        /// <summary>
        /// Takes only the path and query as a relative URI, so the copy resolves against the new
        /// client's BaseAddress. Content is shared, not copied. If the first attempt wrapped it in
        /// GzipContent, that wrapper reports no length, so the handler's size check is false and
        /// the body is not compressed twice.
        /// </summary>
        private static HttpRequestMessage RecreateRequest(HttpRequestMessage src)
        {
            var req = new HttpRequestMessage(src.Method, new Uri(src.RequestUri.PathAndQuery, UriKind.Relative))
            {
                Content = src.Content,
                Version = src.Version
            };
            foreach (var prop in src.Properties)
                req.Properties.Add(prop);
            foreach (var header in src.Headers)
                req.Headers.TryAddWithoutValidation(header.Key, header.Value);
            return req;
        }

        private void CheckResponse(HttpResponseMessage response)
        {
            // Reads the body before checking the status so that it can go into the exception
            // message. HttpClient buffers the body by default, so callers can still read it
            // afterwards.
            var responseContent = response.Content.ReadAsStringAsync().Result;
            switch (response.StatusCode)
            {
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.InternalServerError:
                    throw new HttpRequestException(responseContent + "\r\nОбратитесь к разработчику сервиса (000)000-00-00 или support@vendor.example");
                case HttpStatusCode.Unauthorized:
                    throw new ApplicationException(
                        string.IsNullOrWhiteSpace(responseContent)
                            ? "Идентификация пользователя сервиса синхронизации не пройдена. Обратитесь к разработчику сервиса (000)000-00-00 или support@vendor.example"
                            : responseContent);
            }
            // Any other non-success status is logged with its original exception and replaced by a
            // general unavailability message.
            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch(Exception ex)
            {
                _exceptionLogAction?.Invoke(ex);
                throw new ApplicationException("Сервер синхронизации временно недоступен. Обратитесь к разработчику сервиса (000)000-00-00 или support@vendor.example");
            }
        }

        /// <summary>
        /// Keeps cookies per client, decompresses gzip or deflate responses where supported, and
        /// offers no client certificate unless one is added to ClientCertificates.
        /// </summary>
        sealed class GzipCompressingHandler : HttpClientHandler
        {
            public GzipCompressingHandler()
            {
                CookieContainer = new CookieContainer();
                if (SupportsAutomaticDecompression)
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }
                ClientCertificateOptions = ClientCertificateOption.Manual;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Only POST bodies that report a length above 150 bytes are compressed, so a
                // 9-byte file path is sent as is. A body with unknown length compares as false and
                // is left alone.
                if (request.Method == HttpMethod.Post && request.Content.Headers.ContentLength > 150)
                {
                    request.Content = new GzipContent(request.Content);
                }
                return base.SendAsync(request, cancellationToken);
            }
        }

        sealed class GzipContent : HttpContent
        {
            private readonly HttpContent _content;

            public GzipContent(HttpContent content)
            {
                _content = content;
                // Content-Length is left out because the compressed size differs from the
                // original. All other content headers are kept, and gzip is added as the encoding.
                foreach (var header in content.Headers
                    .Where(pair => pair.Key != "Content-Length"))
                {
                    Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                Headers.ContentEncoding.Add("gzip");
            }

            protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                // Passing leaveOpen keeps the transport stream open when the GZipStream is
                // disposed. The copy is awaited inside the using block because disposing the
                // GZipStream writes the final compressed block, and an early dispose would
                // truncate the body. The returned task is already complete.
                using (var gzip = new GZipStream(stream, CompressionMode.Compress, true))
                {
                    var r = _content.CopyToAsync(gzip);
                    r.Wait();
                    return r;
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                length = -1;
                return false;
            }

            protected override void Dispose(bool disposing)
            {
            }
        }
    }
}
