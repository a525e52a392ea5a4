/*
 * Gives the test run a private temp folder and redirects LocalSettings.FileName into it from the
 * static constructor, so settings written by tests stay out of any other settings file. Parallel
 * test runs are turned off for the whole assembly, because the tests share the ScaleManager
 * singleton and this one settings file. It also builds objects the way the program does: an XPO
 * session on the VistaDB database named by the settings, and a Scale filled from a
 * ScaleDefinition. The other helpers work over loopback TCP: picking ports, listening, accepting
 * and connecting with 10-second timeouts, sending and reading Latin-1 text, and polling a
 * condition until a deadline.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DevExpress.Xpo;
using ScaleServerService;
using ScaleServerService.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScaleServerService.Tests
{
    /// <summary>
    /// Points the program's settings file at a folder of the test run's own, before anything reads it,
    /// and offers the sockets the tests talk through (127.0.0.1 only).
    /// </summary>
    static class TestEnvironment
    {
        /// <summary>
        /// A new Guid for each run keeps folders from separate runs apart; nothing here deletes the
        /// folder.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ScaleServerService.Tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs once, on the first use of any member; Init has an empty body and is only there to
        /// trigger it.
        /// </summary>
        static TestEnvironment()
        {
            Directory.CreateDirectory(Folder);
            // Only the path is set here; the config subfolder is not created by this code.
            LocalSettings.FileName = Path.Combine(Folder, "config", "LocalSettings.config");
        }

        public static void Init()
        {
        }

        /// <summary>
        /// A session on the database that the program's own sessions open for these settings
        /// </summary>
        public static Session NewSession()
        {
            Session session = new Session();
            // The database file sits beside the settings file and is named by Database/Catalog,
            // with ScaleRelay.vdb5 when unset, giving for example Folder\config\ScaleRelay.vdb5.
            session.ConnectionString = string.Format("XpoProvider=VistaDB5;Data Source={0}\\{1}",
                Path.GetDirectoryName(LocalSettings.FileName), LocalSettings.ReadString("Database", "Catalog", "ScaleRelay.vdb5"));
            return session;
        }

        /// <summary>
        /// A Scale configured from its definition the way ScaleManager.Refresh configures it
        /// </summary>
        public static Scale Configure(ScaleDefinition definition)
        {
            Scale s = new Scale();
            s.Configuration = definition;
            s.CaptureOnStable = definition.CaptureOnStable;
            s.Host = definition.Host;
            s.Index = definition.Index;
            s.Interval = definition.Interval;
            s.Port = definition.Port;
            s.Protocol = definition.Protocol;
            // ScaleID comes from the definition's Oid rather than from a field of its own.
            s.ScaleID = definition.Oid;
            s.ScaleName = definition.ScaleName;
            s.BroadcastFormat = definition.BroadcastFormat;
            s.StringFormat = definition.StringFormat;
            s.ListenPort = definition.ListenPort;
            s.Listen = definition.Listen;
            return s;
        }

        /// <summary>
        /// A TCP scale definition pointed at a listener of the test's own
        /// </summary>
        public static ScaleDefinition TcpDefinition(TcpListener device, ScaleDefinition.StringFormatType format)
        {
            // The definition gets a new Session with no connection string set here, not one from
            // NewSession.
            ScaleDefinition definition = new ScaleDefinition(new Session());
            definition.Mode = ScaleDefinition.ScaleMode.TCP;
            definition.Host = "127.0.0.1";
            definition.Port = PortOf(device);
            definition.StringFormat = format;
            // Both formats get the same value, so reading and broadcasting use one string format.
            definition.BroadcastFormat = format;
            return definition;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a port; the listener stops at once, so the port is known
            // free only at that moment and could be taken before the caller binds it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static TcpListener Listen()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        public static int PortOf(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public static TcpClient Accept(TcpListener listener)
        {
            // Poll takes microseconds, so 10000000 is 10 seconds; after that the assertion fails
            // instead of AcceptTcpClient blocking forever.
            Assert.True(listener.Server.Poll(10000000, SelectMode.SelectRead), "no connection came in");
            TcpClient client = listener.AcceptTcpClient();
            client.ReceiveTimeout = 10000;
            return client;
        }

        public static TcpClient Connect(int port)
        {
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            client.ReceiveTimeout = 10000;
            return client;
        }

        public static void Send(TcpClient client, string text)
        {
            // Code page 28591 is ISO-8859-1: one byte per character, for characters up to U+00FF.
            byte[] data = Encoding.GetEncoding(28591).GetBytes(text);
            client.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>
        /// Reads from the socket until the text read holds what is expected, or the time is up
        /// </summary>
        public static string ReadUntil(TcpClient client, string expected, int milliseconds = 10000)
        {
            StringBuilder text = new StringBuilder();
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            byte[] buffer = new byte[4096];
            // The whole text read so far is searched, so the expected text may arrive split across
            // several reads.
            while (!text.ToString().Contains(expected) && DateTime.Now < end)
            {
                // Poll waits 100000 microseconds (0.1 s), so the deadline is checked again about
                // ten times a second.
                if (!client.Client.Poll(100000, SelectMode.SelectRead))
                    continue;
                int read = client.GetStream().Read(buffer, 0, buffer.Length);
                // A read of zero bytes means the peer closed the connection, so whatever has
                // arrived is returned.
                if (read == 0)
                    break;
                text.Append(Encoding.GetEncoding(28591).GetString(buffer, 0, read));
            }
            return text.ToString();
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            // The condition is tested first, so one that is already true returns at once; false
            // comes only after the deadline passes with the condition still false, tested every 50
            // ms.
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static bool Refuses(int port)
        {
            try
            {
                // Any successful connect counts as not refused; only SocketException counts as
                // refused, and other exceptions propagate to the caller.
                using (TcpClient client = Connect(port))
                    return false;
            }
            catch (SocketException)
            {
                return true;
            }
        }
    }
}
