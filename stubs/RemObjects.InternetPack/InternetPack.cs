// Stand-in for RemObjects InternetPack, written for ScaleServerService.
// Only what WebServer.cs uses: a SimpleHttpServer handing on to System.Net.HttpListener.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace RemObjects.InternetPack
{
    public class ServerBinding
    {
        public int ListenerThreadCount { get; set; } = 1;
    }
}

namespace RemObjects.InternetPack.Http
{
    public delegate void HttpRequestEventHandler(object sender, HttpRequestEventArgs e);

    public class HttpHeaders
    {
        public string RequestType { get; internal set; }

        public string RequestPath { get; internal set; }

        public string ContentType { get; set; }
    }

    public class HttpServerRequest
    {
        public HttpHeaders Header { get; } = new HttpHeaders();
    }

    public class HttpServerResponse
    {
        internal int Code = 200;

        public HttpHeaders Header { get; } = new HttpHeaders();

        public string ContentString { get; set; }

        public Stream ContentStream { get; set; }

        public bool CloseStream { get; set; }

        public void SendError(int code, string text)
        {
            this.Code = code;
            this.Header.ContentType = "text/plain; charset=utf-8";
            this.ContentString = text;
            this.ContentStream = null;
        }
    }

    public class HttpRequestEventArgs : EventArgs
    {
        public HttpServerRequest Request { get; } = new HttpServerRequest();

        public HttpServerResponse Response { get; } = new HttpServerResponse();
    }

    public class SimpleHttpServer : Component
    {
        private HttpListener listener;

        public event HttpRequestEventHandler HttpRequest;

        public int Port { get; set; } = 80;

        public string RootPath { get; set; }

        public string ServerName { get; set; }

        public ServerBinding BindingV4 { get; } = new ServerBinding();

        public void Open()
        {
            if (this.listener != null)
            {
                return;
            }

            var l = new HttpListener();

            // With this wildcard prefix, HttpListener needs the right to reserve the URL (on
            // Windows, elevation or a URL reservation), which InternetPack's own socket server
            // does not.
            l.Prefixes.Add($"http://*:{this.Port}/");
            l.Start();
            this.listener = l;

            // Each listener thread answers one request at a time.
            for (int i = 0; i < Math.Max(1, this.BindingV4.ListenerThreadCount); i++)
            {
                new Thread(() => this.Listen(l)) { IsBackground = true, Name = "SimpleHttpServer" }.Start();
            }
        }

        public void Close()
        {
            this.listener?.Close();
            this.listener = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Close();
            }

            base.Dispose(disposing);
        }

        private void Listen(HttpListener l)
        {
            try
            {
                while (true)
                {
                    this.Answer(l.GetContext());
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var e = new HttpRequestEventArgs();
            var answer = e.Response;
            var response = context.Response;

            // Only the method and path are filled in, so no other request headers and no body
            // reach the handler, unlike InternetPack, whose request carries them.
            e.Request.Header.RequestType = context.Request.HttpMethod;
            e.Request.Header.RequestPath = context.Request.Url.AbsolutePath;

            try
            {
                this.HttpRequest?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                answer.SendError(500, "Internal server error.");
            }

            try
            {
                response.StatusCode = answer.Code;
                response.ContentType = answer.Header.ContentType;

                if (!string.IsNullOrEmpty(this.ServerName))
                {
                    response.Headers["Server"] = this.ServerName;
                }

                var body = answer.ContentStream ?? new MemoryStream(Encoding.UTF8.GetBytes(answer.ContentString ?? string.Empty));

                if (body.CanSeek)
                {
                    response.ContentLength64 = body.Length - body.Position;
                }

                body.CopyTo(response.OutputStream);
                response.Close();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                response.Abort();
            }
            finally
            {
                if (answer.CloseStream)
                {
                    answer.ContentStream?.Dispose();
                }
            }
        }
    }
}
