/*
 * Checks how GisServiceAnonymousHttpClient turns error statuses into exceptions and when it gzips
 * request bodies. Every case goes through Send, which serves exactly one request on a throwaway
 * loopback HttpListener and answers with the given status and text. The serving continuation
 * stores the Content-Encoding header and the decoded body in the two fields. Send waits for that
 * continuation in its finally block, so the fields are filled before any assertion reads them,
 * even when the client throws.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Dorlevex.ClientShared;
using Xunit;

namespace Dorlevex.KvpGisGkhSync.Tests
{
    public class GisServiceAnonymousHttpClientTests
    {
        string _contentEncoding;
        string _received;

        [Theory]
        [InlineData(HttpStatusCode.BadRequest, "Неверный запрос", typeof(HttpRequestException), "Неверный запрос\r\n")]
        [InlineData(HttpStatusCode.InternalServerError, "Сбой", typeof(HttpRequestException), "Сбой\r\n")]
        [InlineData(HttpStatusCode.Unauthorized, "Ключ не найден", typeof(ApplicationException), "Ключ не найден")]
        [InlineData(HttpStatusCode.Unauthorized, "", typeof(ApplicationException), "Идентификация пользователя сервиса синхронизации не пройдена.")]
        [InlineData(HttpStatusCode.NotFound, "Нет", typeof(ApplicationException), "Сервер синхронизации временно недоступен.")]
        public void ErrorStatusesBecomeTheirMessages(HttpStatusCode status, string answer, Type exceptionType, string message)
        {
            // Assert.Throws demands the exact type, so a subclass of the expected exception fails
            // the case.
            var ex = Assert.Throws(exceptionType, () => Send(status, answer, HttpMethod.Get, null));

            // StartsWith allows trailing text. For 400 and 500 the server's text is followed by a
            // line break. For 401 with an empty body, and for 404 whatever the body, the client
            // supplies its own fixed text.
            Assert.StartsWith(message, ex.Message);
        }

        [Theory]
        [InlineData(151, "gzip")]
        [InlineData(150, null)]
        public void PostBodiesOver150BytesGoCompressed(int length, string contentEncoding)
        {
            // The two cases sit on either side of the threshold: StringContent encodes as UTF-8,
            // so 150 'a' characters are 150 bytes and go plain, while 151 go gzipped.
            var text = new string('a', length);

            Send(HttpStatusCode.OK, "", HttpMethod.Post, new StringContent(text));

            Assert.Equal(contentEncoding, _contentEncoding);
            // The listener decompresses gzip before storing, so equal text shows that compression
            // lost nothing.
            Assert.Equal(text, _received);
        }

        // Sends one request through the client to a listener of the test's own, which answers with status and answer.
        void Send(HttpStatusCode status, string answer, HttpMethod method, HttpContent content)
        {
            var prefix = "http://127.0.0.1:" + LauncherTests.FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // Listening starts before the client sends, and the continuation serves a single
            // request.
            var served = listener.GetContextAsync().ContinueWith(task =>
            {
                var context = task.Result;
                _contentEncoding = context.Request.Headers["Content-Encoding"];
                var body = _contentEncoding == "gzip"
                    ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress)
                    : context.Request.InputStream;
                _received = new StreamReader(body).ReadToEnd();
                var bytes = Encoding.UTF8.GetBytes(answer);
                // The status is set before the first write, because writing the body sends the
                // headers.
                context.Response.StatusCode = (int)status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            });
            try
            {
                // An absolute address takes the place of the configured sync server.
                new GisServiceAnonymousHttpClient(null, false).Send(
                    new HttpRequestMessage(method, prefix + "api/update/getfile?clientName=KVPClient2") { Content = content }, CancellationToken.None);
            }
            finally
            {
                // The wait lets the continuation finish writing the fields. Its result is ignored,
                // so the test goes on after 10 seconds even if no request came. Stopping frees the
                // port.
                served.Wait(10000);
                listener.Stop();
            }
        }
    }
}
