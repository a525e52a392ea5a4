/*
 * Wraps a RemObjects InternetPack SimpleHttpServer as a component that serves static files from
 * RootPath. Start copies the component's properties into the inner server and subscribes the
 * request handler. Each GET maps the request path to a file under RootPath, and ReturnDocument
 * sends it, inserting this host's IP and the service port into HTML pages. This handler sends no
 * content for other request types.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using RemObjects.InternetPack.Http;
using RemObjects.InternetPack;
using System.ComponentModel;
using System.Net;

namespace ScaleServerService
{
    public class WebServer : Component
    {
       private Control _InvokeThrough;
    private SimpleHttpServer httpServer1;
    private string _DefaultDocument = "index.html";
    private int _Port = 8080;
    private string _ServerName = "ZENDALIA";
    private int _ListenerThreadCount = 5;
    private System.ComponentModel.IContainer components = null;

    public WebServer() : base()
    {
        InitializeComponent();
    }

      
    ///<summary>
    ///Create a new instance of the component
    ///</summary>
    public WebServer(System.ComponentModel.IContainer container)
            : base()
    {
        container.Add(this);
        InitializeComponent();
        
    }
    

    #region Methods

    /// <summary>
    /// Properties must be set before Start; changes made later reach the inner server only on the
    /// next Start.
    /// </summary>
    public virtual void Start()
    {
        httpServer1.Port = this.Port;

        httpServer1.RootPath = this.RootPath;
        httpServer1.ServerName = this.ServerName;

        // The listener thread count is applied only when an IPv4 binding exists.
        if (httpServer1.BindingV4 != null)
            httpServer1.BindingV4.ListenerThreadCount = this.ListenerThreadCount;

        httpServer1.HttpRequest += new HttpRequestEventHandler(this.HttpServer1_HttpRequest);
        httpServer1.Open();
    }

    private void HttpServer1_HttpRequest(object sender, HttpRequestEventArgs e)
    {
        if (e.Request.Header.RequestType == "GET")
        {
            string aPath;

            // The root request maps to DefaultDocument. Any other path has its slashes turned into
            // the platform separator and is appended to RootPath, so on Windows /js/app.js becomes
            // RootPath\js\app.js.
            if (e.Request.Header.RequestPath == "/")
            {
                aPath = this.RootPath + Path.DirectorySeparatorChar + this.DefaultDocument;
            }
            else
            {
                aPath = this.RootPath + e.Request.Header.RequestPath.Replace('/', Path.DirectorySeparatorChar);
                
            }

            // The content type is chosen from the extension of the mapped path.
            ReturnDocument(e.Response, aPath, GetMIMEType(aPath));
        }
        if (e.Request.Header.RequestType == "POST")
        {
        }
    }

    public virtual void Stop()
    {
        httpServer1.Close();
    }

    #region Properties

    public string DefaultDocument
    {
        get
        {
            return this._DefaultDocument;
        }
        set
        {
            this._DefaultDocument = value;
        }
    }

    public Control InvokeThrough
    {
        get
        {
            return this._InvokeThrough;
        }
        set
        {
            this._InvokeThrough = value;
        }
    }

    public int Port
    {
        get
        {
            return this._Port;
        }
        set
        {
            this._Port = value;
        }
    }

    public string RootPath { get; set; }

    public string ServerName
    {
        get
        {
            return this._ServerName;
        }
        set
        {
            this._ServerName = value;
        }
    }

    public int ListenerThreadCount
    {
        get
        {
            return this._ListenerThreadCount;
        }
        set
        {
            this._ListenerThreadCount = value;
        }
    }


    #endregion

    /// <summary>
    /// Picks a content type from the upper-cased extension, so .Css and .css both give text/css.
    /// Unknown or missing extensions default to text/html.
    /// </summary>
    protected static string GetMIMEType(string url)
    {
        string ext = Path.GetExtension(url).ToUpper();
        switch (ext)
        {
            case ".CSS":
                return "text/css";
            case ".JS":
                return "text/javascript";
            case ".JPG":
                return "image/jpeg";
            case ".JPEG":
                return "image/jpeg";
            case ".XLS":
                return "application/vnd.ms-excel";
            default:
                return "text/html";
        }
    }

    /// <summary>
    /// Sends a small HTML page whose script sets window.location to aPath, so the browser redirects
    /// on the client side.
    /// </summary>
    public virtual void Redirect(HttpServerRequest aRequest, HttpServerResponse aResponse, string aPath)
    {
        System.Text.StringBuilder aBody = new System.Text.StringBuilder();
        aBody.AppendLine("<HEAD>");
        aBody.AppendLine("<TITLE>Redirector</TITLE>");
        aBody.AppendLine("<script type=\"text/javascript\">");
        aBody.AppendLine("<!--");
        aBody.AppendLine(string.Format("   window.location=\"{0}\"", aPath));
        aBody.AppendLine("//-->");
        aBody.AppendLine("</script>");
        aBody.AppendLine("</HEAD>");
        aBody.AppendLine("<BODY>");
        aBody.AppendLine(" ");
        aBody.AppendLine("</BODY>");
        aResponse.Header.ContentType = "text/html";
        aResponse.ContentString = aBody.ToString();
    }

    /// <summary>
    /// Uses the WebServer ServerIP setting when present. Otherwise it returns the first IPv4
    /// address in this host's DNS entry, or an empty string if there is none.
    /// </summary>
    private string GetIP()
    {
        string ip = LocalSettings.ReadString("WebServer", "ServerIP", string.Empty);

        if (string.IsNullOrEmpty(ip))
        {
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress addr in host.AddressList)
            {
                if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    return addr.ToString();
            }
            return string.Empty;
        }
        else
            return ip;
    }

    public virtual void ReturnDocument(HttpServerResponse aResponse, string aPath, string aContentType)
    {
        // Path.Combine returns aPath unchanged when aPath is already rooted, as the handler's
        // paths are when RootPath is absolute.
        string filename = System.IO.Path.Combine(RootPath, aPath);

        // The file is served only when its full path starts with the full root path plus a
        // separator and the file exists; any other request gets a 404.
        if (Path.GetFullPath(filename).StartsWith(Path.GetFullPath(RootPath + Path.DirectorySeparatorChar), StringComparison.Ordinal) && System.IO.File.Exists(filename))
        {
            aResponse.Header.ContentType = aContentType;

            // Names ending in .html, matched case-sensitively, are read as text with $ServerIP$
            // and $ServerPort$ replaced. The port comes from the Service Port setting (default
            // 6003), the same setting StartServer uses for the service channel.
            if (aPath.EndsWith(".html"))
            {
                string ip = GetIP();
                string port = LocalSettings.ReadString("Service", "Port", "6003");


                aResponse.ContentString = System.IO.File.ReadAllText(filename).Replace("$ServerIP$", ip).Replace("$ServerPort$", port);
            }
            else
            {
                // Other files are streamed; CloseStream makes the response close the file when it
                // finishes.
                aResponse.ContentStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                aResponse.CloseStream = true;
            }
        }
        else
        {
            aResponse.SendError(404, string.Format("File '{0}' not found.", filename));
        }
    }

    /// <summary>
    /// Maps a request path to a .px file under RootPath and returns its text, or an empty string if
    /// the file is absent. Empty or root paths use DefaultDocument. Exactly one backslash joins
    /// root and path: with root R and no trailing backslash, a/b.html becomes R\a\b.px.
    /// </summary>
    protected virtual string LoadFromFile(string aPath)
    {
        string aFilePath = aPath.Replace('/', Path.DirectorySeparatorChar);

        if (aFilePath == "\\" || string.IsNullOrEmpty(aFilePath))
            aFilePath = string.Format("\\{0}", DefaultDocument);

        if (aFilePath.StartsWith("\\") && RootPath.EndsWith("\\"))
            aFilePath = aFilePath.Remove(0, 1);

        if (!aFilePath.StartsWith("\\") && !RootPath.EndsWith("\\"))
            aFilePath = "\\" + aFilePath;

        string aFullFilePath = Path.ChangeExtension(string.Format("{0}{1}", RootPath, aFilePath), ".px");

        if (File.Exists(aFullFilePath))
        {
            StreamReader stream = new StreamReader(aFullFilePath);
            try
            {
                return stream.ReadToEnd();
            }
            finally
            {
                stream.Close();
            }
        }
        else
            return string.Empty;
    }

    #endregion

  
        /// <summary>
        /// Stop runs inside a try block because the inner server may never have been opened.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                Stop();
            }
            catch
            {
            }

            if (disposing && (components != null))
            {
                components.Dispose();

            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.httpServer1 = new RemObjects.InternetPack.Http.SimpleHttpServer();
            this.httpServer1.RootPath = null;
        }

    }    
}
