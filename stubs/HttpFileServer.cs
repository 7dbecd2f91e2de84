using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using PelteTor.DataDef;

namespace PelteTor.Stubs
{
    /// <summary>
    /// Stand-in for the instrument's file and API server, for the HttpFuncs tests: an HttpListener
    /// on 127.0.0.1 at a free port that keeps files in a folder of its own.
    ///   GET  /files/&lt;name&gt;        the file's bytes (404 when absent)
    ///   POST /files  file=&lt;name&gt;   the same, for a form naming it
    ///   POST /upload            stores each multipart file part under the file name sent and
    ///                           answers a RespMsg as JSON
    ///   POST /form              answers the form fields it received, as JSON
    ///   POST /echo              answers the JSON body it received
    /// Anything else is 404.
    /// </summary>
    public class HttpFileServer : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "httpstub" + Guid.NewGuid().ToString("N"));
        public string Url { get; }
        private HttpListener _listener = new HttpListener();

        public HttpFileServer(int port)
        {
            Directory.CreateDirectory(Root);
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(ctx.Request, ctx.Response);
                }
                catch (Exception ex)
                {
                    ctx.Response.StatusCode = 500;
                    Answer(ctx.Response, ex.Message);
                }
                ctx.Response.Close();
            }
        }

        private void Handle(HttpListenerRequest req, HttpListenerResponse resp)
        {
            byte[] body;
            using (var ms = new MemoryStream())
            {
                req.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            string path = req.Url.AbsolutePath;
            if (req.HttpMethod == "GET" && path.StartsWith("/files/"))
            {
                ServeFile(resp, WebUtility.UrlDecode(path.Substring("/files/".Length)));
            }
            else if (req.HttpMethod == "POST" && path == "/files")
            {
                ServeFile(resp, ParseForm(body).GetValueOrDefault("file", ""));
            }
            else if (req.HttpMethod == "POST" && path == "/upload")
            {
                var stored = StoreParts(req.ContentType, body);
                Answer(resp, JsonConvert.SerializeObject(new RespMsg { Result = stored.Count > 0, Info = string.Join(",", stored) + " stored successfully" }));
            }
            else if (req.HttpMethod == "POST" && path == "/form")
            {
                Answer(resp, JsonConvert.SerializeObject(ParseForm(body)));
            }
            else if (req.HttpMethod == "POST" && path == "/echo")
            {
                Answer(resp, Encoding.UTF8.GetString(body));
            }
            else
            {
                resp.StatusCode = 404;
            }
        }

        private void ServeFile(HttpListenerResponse resp, string name)
        {
            string file = Path.Combine(Root, Path.GetFileName(name));
            if (name == "" || !File.Exists(file))
            {
                resp.StatusCode = 404;
                return;
            }
            byte[] data = File.ReadAllBytes(file);
            resp.OutputStream.Write(data, 0, data.Length);
        }

        private static void Answer(HttpListenerResponse resp, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            resp.OutputStream.Write(data, 0, data.Length);
        }

        private static Dictionary<string, string> ParseForm(byte[] body)
        {
            return Encoding.UTF8.GetString(body).Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Split('=', 2))
                .ToDictionary(a => WebUtility.UrlDecode(a[0]), a => a.Length > 1 ? WebUtility.UrlDecode(a[1]) : "");
        }

        /// <summary>
        /// Cuts a multipart body at its boundary and stores every part that names a file.
        /// Latin-1 keeps one character per byte, so the file bytes come back unchanged.
        /// </summary>
        private List<string> StoreParts(string contentType, byte[] body)
        {
            var stored = new List<string>();
            var latin1 = Encoding.Latin1;
            string boundary = "--" + Regex.Match(contentType, "boundary=\"?([^\";]+)").Groups[1].Value;
            foreach (string part in latin1.GetString(body).Split(boundary).Skip(1))
            {
                int headEnd = part.IndexOf("\r\n\r\n");
                if (headEnd < 0)
                {
                    continue;
                }
                var fileName = Regex.Match(part.Substring(0, headEnd), "filename=\"?([^\";\r\n]+)");
                if (!fileName.Success)
                {
                    continue;
                }
                string content = part.Substring(headEnd + 4);
                content = content.EndsWith("\r\n") ? content.Substring(0, content.Length - 2) : content;
                string name = Path.GetFileName(Encoding.UTF8.GetString(latin1.GetBytes(fileName.Groups[1].Value)));
                File.WriteAllBytes(Path.Combine(Root, name), latin1.GetBytes(content));
                stored.Add(name);
            }
            return stored;
        }
    }
}
