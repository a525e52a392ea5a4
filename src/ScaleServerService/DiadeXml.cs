/*
 * Sends XML commands to a scale over TCP and treats a reply as received when a NUL byte arrives.
 * The host and port come from the "Scale" section of LocalSettings. SendCommand frames the command
 * and calls SendData, which opens a connection if none is open and starts the PortMonitor thread.
 * That thread polls the socket and passes each byte to ProcessCharacter. When the NUL terminator
 * arrives, ProcessCharacter closes the connection and sets the shared success flag, which
 * SendCommand watches for up to two seconds. Because the reply closes the socket, each command
 * runs on its own fresh connection.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;

namespace ScaleServerService
{
    public class DiadeXml : Component
    {
        TcpClient tcpClient;
        NetworkStream dataStream;
        Thread thread;
        bool success;

        public string Host
        {
            get
            {
                // LocalSettings.ReadString writes this default into the config file the first time
                // the key is missing, so later reads return the stored value.
                return LocalSettings.ReadString("Scale", "Host", "192.168.33.154");
            }
            set
            {
                LocalSettings.WriteString("Scale", "Host", value);
            }
        }

        public Control InvokeThrough { get; set; }
        /// <summary>
        /// A null tcpClient is the only "disconnected" state: Close nulls it, which lets Open
        /// reconnect and ends the PortMonitor loop.
        /// </summary>
        public bool IsActive { get { return tcpClient != null; } }

        public int Port
        {
            get
            {
                return LocalSettings.ReadInt("Scale", "XmlPort", 5001);
            }
            set
            {
                LocalSettings.WriteInt("Scale", "XmlPort", value);
            }
        }

        private int _Port = 5001;
        String buffer = string.Empty;
        private string _Host = "192.168.33.154";

        public void Open()
        {
            // Returning early here lets SendData call Open before every write without opening a
            // second connection.
            if (IsActive) return;
            if (string.IsNullOrEmpty(Host))
                throw new Exception("Please specify a host");
            if (Port <= 0 || Port > 65535)
                throw new Exception("Port number is outside of expected range");

            TcpClient client = new TcpClient();
            // IPAddress.Parse accepts only a literal IP address, so a host name in the settings
            // throws FormatException.
            IPEndPoint x = new IPEndPoint(IPAddress.Parse(Host), Port);
            client.Connect(x);
            tcpClient = client;

            dataStream = tcpClient.GetStream();
            // The stream is assigned before the thread starts because PortMonitor reads from
            // dataStream straight away.
            thread = new Thread(PortMonitor);
            thread.Start();

        }
        public void Close()
        {
            if (IsActive)
            {
                // The socket is closed before the client, and the client is then nulled so
                // IsActive turns false.
                tcpClient.Client.Close();
                tcpClient.Close();
                tcpClient = null;
            }
        }
        void PortMonitor()
        {
            while (IsActive)
            {
                try
                {
                    // Polling Available every 250 ms avoids a blocking Read that would not notice
                    // Close. Exceptions are traced and the loop keeps running until IsActive is
                    // false.
                    Thread.Sleep(250);
                    int Available = tcpClient.Client.Available;
                    if (Available > 0)
                    {
                        // Read may return fewer bytes than Available, so only the first 'read'
                        // bytes are processed.
                        byte[] buf = new byte[Available];
                        int read = 0;
                        if ((read = dataStream.Read(buf, 0, Available)) > 0)
                        {
                            for (int x = 0; x < read; x++)
                            {
                                // Each byte becomes the char with the same code (0–255), with no
                                // text decoding.
                                ProcessCharacter((char)buf[x]);
                            }
                        }
                    }
                }
                catch (Exception ex) { Trace.WriteLine(ex.Message); }
            }
        }
        void ProcessCharacter(char c)
        {
            buffer += c.ToString();
            // The NUL byte ends a reply. For "<Reply/>" followed by NUL, the whole buffer,
            // including the NUL, is traced before it is cleared.
            if (c == 0)
            {
                Trace.WriteLine(buffer);
                buffer = string.Empty;
                // Closing here ends this connection, so the next SendCommand reconnects through
                // Open.
                Close();
                success = true;
            }
        }



        #region Protected Methods


        /// <summary>
        /// Send a command and wait up to two seconds for the reply.
        /// </summary>
        /// <param name="Command">Command to send.</param>
        /// <param name="parameters">Any parameters you would like in the message.</param>
        protected bool SendCommand(string Command, params object[] parameters)
        {
            success = false;
            // The command is formatted with the given parameters and then wrapped. For example,
            // StartVNC("abc") sends <Command><Name>Core.VNCStart</Name><Data><PSW Value="abc"
            // /></Data></Command> followed by a NUL, the same framing used for replies.
            SendData("<Command>" + string.Format(Command, parameters) + "</Command>" + (char)0);
            // The loop checks success until two seconds have passed; the flag is set only by
            // ProcessCharacter on the monitor thread.
            DateTime endTime = DateTime.Now.AddSeconds(2);
            while (DateTime.Now <= endTime)
            {
                if (success) return true;
            }
            return false;
        }

        /// <summary>
        /// Send a specific data to the scale
        /// </summary>
        /// <param name="Data">Data string to send to the scale</param>
        protected void SendData(string Data)
        {
            Open();
            if (IsActive && !string.IsNullOrEmpty(Data))
            {
                Trace.WriteLine("Send: " + Data.Length + " characters");
                // ASCII encoding turns any non-ASCII character into '?'.
                byte[] value = Encoding.ASCII.GetBytes(Data);
                dataStream.Write(value, 0, value.Length);
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// These payloads go inside the Command element, and SendCommand fills any {0} placeholder
        /// from its parameters.
        /// </summary>
        const string RebootXml = "<Name>Core.Restart</Name><Data />";
        const string CmdStartVNCXml = "<Name>Core.VNCStart</Name><Data><PSW Value=\"{0}\" /></Data>";
        const string CmdStopVNCXml = "<Name>Core.VNCStop</Name><Data />";
        const string ZeroScaleXml = "<Name>Core.SERVICECALL</Name><Data><Alias>{0}</Alias><COMMAND><EXEC Name=\" ZERO SET\" /></COMMAND></Data>";

        /// <summary>
        /// Reboot the scale
        /// </summary>
        public bool Reboot()
        {
            return SendCommand(RebootXml);
        }
        /// <summary>
        /// Start the VNC Server
        /// </summary>
        public bool StartVNC(string Password)
        {
            return SendCommand(CmdStartVNCXml, Password);
        }
        /// <summary>
        /// Stop VNC Server
        /// </summary>
        public bool StopVNC()
        {
            return SendCommand(CmdStopVNCXml);
        }
        /// <summary>
        /// Zeros a specific scale by alias name.
        /// </summary>
        /// <returns>True if the scale replied.</returns>
        public bool ZeroScale(string ScaleName)
        {
            return SendCommand(ZeroScaleXml, ScaleName);
        }
        #endregion

        #region IDisposible Members

        /// <summary>
        /// Errors from closing or disposing the stream are swallowed so that disposing the
        /// component still reaches base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                Close();
                if (dataStream != null)
                {
                    dataStream.Dispose();
                }

            }
            catch { }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public DiadeXml()
        {
            InitializeComponent();
        }

        public DiadeXml(System.ComponentModel.IContainer container)
        {
            container.Add(this);
            InitializeComponent();
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
        }

        #endregion

    }
}
