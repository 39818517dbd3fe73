// Stand-in for the sync server's update API, which cannot be reached here: serves the files under <folder>/<clientName>.
// Usage: mono UpdateServer.exe <prefix, such as http://127.0.0.1:8390/> <folder> [xml]
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Dorlevex.UpdateServer
{
    static class UpdateServer
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            var xml = args.Length > 2 && args[2] == "xml";
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context, Path.Combine(Path.GetFullPath(args[1]), context.Request.QueryString["clientName"]), xml);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Handle(HttpListenerContext context, string root, bool xml)
        {
            var request = context.Request;
            var response = context.Response;
            Console.WriteLine(request.HttpMethod + " " + request.Url);
            if (request.Url.AbsolutePath.EndsWith("/api/update/list"))
            {
                var files = (Directory.Exists(root) ? Directory.GetFiles(root, "*", SearchOption.AllDirectories) : new string[0])
                    .Select(file => new { Path = file.Substring(root.Length + 1).Replace('\\', '/'), Hash = Hash(file) });
                var list = xml
                    ? "<ArrayOfUpdateFileInfo>" + string.Concat(files.Select(file => "<UpdateFileInfo><Path>" + SecurityElement.Escape(file.Path) +
                        "</Path><Hash>" + file.Hash + "</Hash></UpdateFileInfo>")) + "</ArrayOfUpdateFileInfo>"
                    : "[" + string.Join(",", files.Select(file => "{\"Path\":\"" + file.Path + "\",\"Hash\":\"" + file.Hash + "\"}")) + "]";
                Answer(response, xml ? "application/xml" : "application/json", Encoding.UTF8.GetBytes(list));
            }
            else if (request.Url.AbsolutePath.EndsWith("/api/update/getfile") && request.HttpMethod == "POST")
            {
                var body = request.Headers["Content-Encoding"] == "gzip"
                    ? new GZipStream(request.InputStream, CompressionMode.Decompress)
                    : request.InputStream;
                var path = Path.Combine(root, new StreamReader(body, Encoding.UTF8).ReadToEnd());
                if (File.Exists(path))
                    Answer(response, "application/octet-stream", File.ReadAllBytes(path));
                else
                    response.StatusCode = 404;
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        static string Hash(string file)
        {
            using (var md5 = MD5.Create())
                return Convert.ToBase64String(md5.ComputeHash(File.ReadAllBytes(file)));
        }

        static void Answer(HttpListenerResponse response, string contentType, byte[] content)
        {
            response.ContentType = contentType;
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
        }
    }
}
