/*
 * Runs the scale server as a singleton component that owns four parts: a TCP daemon that pushes
 * text to connected clients, a RemObjects SDK HTTP channel exposing ScaleService, a static file
 * web server, and a background worker. About every half second the worker calls Refresh. Refresh
 * points the XPO session at the configured database, checks the activation license, then syncs the
 * live Scale objects and the ScaleService.Scales data list with the stored ScaleDefinition rows.
 * After each refresh the worker copies each scale's current weight into ScaleService.Scales, which
 * remote clients read. Start and Stop bring these parts up and down in a fixed order, collecting
 * errors into a shared list for the event log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nsoftware.IPWorks;
using RemObjects.SDK;
using RemObjects.SDK.Server;
using System.ComponentModel;
using System.Diagnostics;
using ScaleServerService.Data;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using Licensing;
using System.IO;

namespace ScaleServerService
{
    public class ScaleManager : Component
    {
        /// <summary>
        /// Single static XPO session shared by Refresh and SetUpConnection. SetUpConnection
        /// rewrites its connection string before each refresh, and Refresh disconnects it
        /// afterwards.
        /// </summary>
        static DevExpress.Xpo.Session session1 = new DevExpress.Xpo.Session();
        /// <summary>
        /// Singleton used by ScaleService. It is created when the type loads, so its constructor
        /// builds all components at that point.
        /// </summary>
        private static ScaleManager _Instance = new ScaleManager();
        private RemObjects.SDK.Server.IpHttpServerChannel fServerChannel;
        private RemObjects.SDK.Message soapServerMessage;
        private JsonMessage jsonServerMessage;
        private BinMessage binMessage;
        /// <summary>
        /// TCP daemon whose connections receive pushed text through SendToClient and SendToClients.
        /// </summary>
        private Ipdaemon ServerPort;
        private BackgroundWorker backgroundWorker1;
        private WebServer webServer1;

        Licensing.TKey key = new Licensing.TKey("00000000000000000000000000000000");
        Licensing.TMachineModifier modifier = new TMachineModifier();

        /// <summary>
        /// Error texts added by StartServer, StopServer and the web server helpers, which catch
        /// exceptions instead of throwing them. Start and Stop clear this list and append its
        /// entries to their log message.
        /// </summary>
        private List<string> errors = new List<string>();

        /// <summary>
        /// True only while Refresh runs; the worker skips the weight copy while it is set.
        /// </summary>
        private bool Refreshing = false;

        private System.ComponentModel.IContainer components = null;

        public static ScaleManager Instance
        {
            get {  return _Instance; }
        }

        public List<Scale> Scales
        {
            get
            {
                return _Scales;
            }
            private set
            {
                _Scales = value;
            }
        }

        List<Scale> _Scales = new List<Scale>();

        public ScaleManager() : base()
        {
            InitializeComponent();
        }

        public ScaleManager(System.ComponentModel.IContainer container)
                : base()
        {
            container.Add(this);
            InitializeComponent();
        }


        /// <summary>
        /// Takes scales from the front of the list, stopping, removing and disposing each one until
        /// the list is empty. An exception ends the loop and leaves the remaining scales in the
        /// list.
        /// </summary>
        private void ShutdownScales()
        {
            try
            {
                lock (Scales)
                {
                    while (Scales.Count > 0)
                    {
                        Scale s = Scales[0];
                        s.Stop();
                        Scales.Remove(s);
                        s.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Returns the live Scale with the given id. If none matches, it adds a new blank Scale to
        /// the list and returns that, so the result is never null. Refresh then fills in the new
        /// scale's settings, including ScaleID.
        /// </summary>
        private Scale GetScale(Guid scale)
        {
            lock (Scales)
            {
                foreach (Scale scl in Scales)
                {
                    if (scale == scl.ScaleID)
                        return scl;
                }

                Scale s = new Scale();
                Scales.Add(s);
                return s;
            }
        }

        /// <summary>
        /// Same lookup-or-add pattern for the shared ScaleService.Scales list, matched by the
        /// definition's Oid. Refresh fills in the fields of a newly added entry.
        /// </summary>
        private ScaleData GetScaleData(ScaleDefinition scale)
        {
            lock (ScaleService.Scales)
            {
                foreach(ScaleData scl in ScaleService.Scales)
                {
                    if (scale.Oid == scl.Oid)
                        return scl;
                }

                ScaleData s = new ScaleData();
                ScaleService.Scales.Add(s);
                return s;
            }
        }

        /// <summary>
        /// Removes every entry with this id from both lists. It walks backwards so that RemoveAt
        /// does not shift items that have not yet been checked.
        /// </summary>
        private void RemoveScale(Guid scale)
        {
            try
            {
                lock (Scales)
                {
                    for (int i = Scales.Count - 1; i >= 0; i--)
                    {
                        if (Scales[i].ScaleID == scale)
                        {
                            Scale s = Scales[i];
                            // A failing Stop is ignored, so the scale is still removed and
                            // disposed.
                            try
                            {
                                Scales[i].Stop();
                            }
                            catch { }
                            Scales.RemoveAt(i);
                            s.Dispose();
                        }
                    }
                }
            }
            catch { }

            try
            {
                lock (ScaleService.Scales)
                {
                    for (int i = ScaleService.Scales.Count - 1; i >= 0; i--)
                    {
                        if (ScaleService.Scales[i].Oid == scale)
                            ScaleService.Scales.RemoveAt(i);
                    }
                }
            }
            catch{}
        }

        /// <summary>
        /// Steps: point the session at the configured database, require a valid activation for this
        /// machine name, load all scale definitions ordered by Index, remove deleted or inactive
        /// ones, create or update the rest and start them, then reorder ScaleService.Scales to
        /// match the scales' Index. Any exception is logged. The finally block always clears
        /// Refreshing and disconnects the session.
        /// </summary>
        public void Refresh()
        {
            try
            {
                Refreshing = true;
                EventLogger.LogInfo("Refresh");

                SetUpConnection();

                EventLogger.LogInfo("Get activation");
                Activation activation = session1.FindObject<Activation>(new DevExpress.Data.Filtering.BinaryOperator("MachineName", Environment.MachineName));
                // With no activation row for this machine nothing is refreshed, so existing scales
                // keep running with their previous settings.
                if (activation == null)
                {
                    Trace.WriteLine("Device not activated");
                    EventLogger.LogError("Device not activated");
                    return;
                }

                // The stored license is checked against the key and this machine's modifier. An
                // invalid code ends the refresh the same way a missing activation does.
                TCode validKey = new TCode(activation.License, key, modifier);

                bool valid = (validKey.IsCodeValid());

                if (!valid)
                {
                    Trace.WriteLine("The software registration is invalid.");
                    EventLogger.LogError("The software registration is invalid.");
                    return;
                }
                

                EventLogger.LogInfo("Device is activated");
                List<ScaleData> sdata = new List<ScaleData>();

                EventLogger.LogInfo("Get scale definitions");

                using (XPCollection<ScaleDefinition> rdefcol = new XPCollection<ScaleDefinition>(session1))
                {
                    // SelectDeleted also loads soft-deleted definitions, so their scales are found
                    // and removed below.
                    rdefcol.SelectDeleted = true;
                    rdefcol.Sorting = new SortingCollection(new SortProperty("Index", DevExpress.Xpo.DB.SortingDirection.Ascending));
                    rdefcol.Load();
                    foreach (ScaleDefinition scale in rdefcol)
                    {

                       
                        if (scale.IsDeleted || (!scale.IsActive))
                        {
                            EventLogger.LogInfo(string.Format("Remove {0}", scale.Oid));
                            RemoveScale(scale.Oid);
                            continue;
                        }

                        EventLogger.LogInfo(string.Format("Refresh {0}", scale.Oid));
                        // GetScale reuses the running Scale for this Oid, so its settings are
                        // overwritten in place on every pass.
                        Scale s = GetScale(scale.Oid);
                        s.Configuration = scale;
                        s.CaptureOnStable = scale.CaptureOnStable;
                        s.Host = scale.Host;
                        s.Index = scale.Index;
                        s.Interval = scale.Interval;
                        s.Port = scale.Port;
                        s.Protocol = scale.Protocol;
                        s.ScaleID = scale.Oid;
                        s.ScaleName = scale.ScaleName;
                        s.BroadcastFormat = scale.BroadcastFormat;
                        s.StringFormat = scale.StringFormat;

                        // The matching entry in ScaleService.Scales carries the display fields
                        // that remote clients read; the worker loop fills in its Weight.
                        ScaleData data = GetScaleData(scale);
                        data.Description = scale.Description;
                        data.Name = scale.Name;
                        data.Oid = scale.Oid;
                        data.ShowReboot = scale.ShowReboot;
                        data.ShowZero = scale.ShowZero;
                        s.ListenPort = scale.ListenPort;
                        s.Listen = scale.Listen;

                        // Start is called on every refresh for each active scale. Its exceptions
                        // are ignored so that one failing scale does not stop the others.
                        try
                        {
                            s.Start();
                        }
                        catch { }
                    }
                }

                // Bubble sort of ScaleService.Scales by the Index of each entry's Scale: every
                // pass swaps adjacent entries that are out of order, and Count-1 passes are
                // enough. For indexes 3,1,2 the first pass gives 1,3,2 and then 1,2,3.
                lock (ScaleService.Scales)
                {
                    for(int i=0;i<ScaleService.Scales.Count-1;i++)
                    {
                        int ctr = 0;
                        while (ctr < ScaleService.Scales.Count - 1)
                        {
                            Scale s1 = GetScale(ScaleService.Scales[ctr].Oid);
                            Scale s2 = GetScale(ScaleService.Scales[ctr + 1].Oid);

                            if (s1 != null && s2 != null && s1.Index > s2.Index)
                            {
                                ScaleData data = ScaleService.Scales[ctr + 1];
                                ScaleService.Scales.RemoveAt(ctr + 1);
                                ScaleService.Scales.Insert(ctr, data);
                            }

                            ctr += 1;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                LogEvent(ex.ToString());
            }
            finally
            {
                Refreshing = false;
                // The session is disconnected after each pass; the next refresh sets a new
                // connection string from settings before using it.
                session1.Disconnect();

            }
        }


        /// <summary>
        /// Replaces the scale list while reusing running objects. When a new scale's id matches an
        /// existing one, Host, Port and Interval are copied into the existing object, which then
        /// takes the new scale's place and is removed from the old list. Scales with new ids are
        /// started. ShutdownScales then stops only the old scales left over, and the new list is
        /// assigned.
        /// </summary>
        void UpdateScaleList(List<Scale> NewScales)
        {
            for (int i = 0; i < NewScales.Count; i++)
            {
                bool found = false;

                for (int j = 0; j < Scales.Count; j++)
                {
                    if (Scales[j].ScaleID == NewScales[i].ScaleID)
                    {
                        Scales[j].Host = NewScales[i].Host;
                        Scales[j].Port = NewScales[i].Port;
                        Scales[j].Interval = NewScales[i].Interval;
                        NewScales[i] = Scales[j];

                        found = true;

                        Scales.RemoveAt(j);

                        break;
                    }
                }

                if (!found)
                {
                    NewScales[i].Start();
                }
            }

            ShutdownScales();

            Scales = NewScales;
          
        }

        /// <summary>
        /// Builds the connection string from the Database section of the local settings and
        /// installs a matching default XPO data layer.
        /// </summary>
        void SetUpConnection()
        {
            try
            {
                int Provider = LocalSettings.ReadInt("Database", "Provider", 0);

                string Catalog = LocalSettings.ReadString("Database", "Catalog", "ScaleRelay.vdb5");
                string UserName = LocalSettings.ReadString("Database", "UserID", string.Empty);
                string Password = LocalSettings.ReadString("Database", "Password", string.Empty);
                string DataSource = LocalSettings.ReadString("Database", "DataSource", @".\SQLEXPRESS");
                int port = LocalSettings.ReadInt("Database", "Port", 0);

                // Provider 0 uses a VistaDB file in the settings file's folder; any other value
                // builds a SQL Server style string.
                if (Provider == 0)
                {
                    session1.ConnectionString = string.Format("XpoProvider=VistaDB5;Data Source={0}\\{1}", Path.GetDirectoryName(LocalSettings.FileName), Catalog);
                }
                else
                {
                    session1.ConnectionString = string.Format("Initial Catalog={0};Data Source={1}", Catalog, DataSource);

                    // The port is appended after the Data Source value. With the default source
                    // and port 1433 the string becomes Initial Catalog=ScaleRelay.vdb5;Data
                    // Source=.\SQLEXPRESS,1433.
                    if (port > 0)
                        session1.ConnectionString = string.Format("{0},{1}", session1.ConnectionString, port);

                    // With no user name, integrated security is prefixed; otherwise the user id
                    // and password are appended.
                    if (string.IsNullOrEmpty(UserName))
                        session1.ConnectionString = "Integrated Security=SSPI;Pooling=false;" + session1.ConnectionString;
                    else
                        session1.ConnectionString = string.Format("{0};User ID={1};Password={2}", session1.ConnectionString, UserName, Password);
                }

                // The previous default data layer is kept aside and disposed only after the new
                // one is assigned.
                IDataLayer dx = XpoDefault.DataLayer;

                // DatabaseAndSchema lets XPO create the database and any missing tables on first
                // connection.
                XpoDefault.DataLayer = XpoDefault.GetDataLayer(session1.ConnectionString, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);

                if (dx != null)
                {
                    dx.Dispose();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                LogEvent(ex.ToString());
            }
        }

        /// <summary>
        /// Starts the worker, opens the TCP port, then starts the RemObjects channel and the web
        /// server. Each stage has its own try block, so a failure in one does not stop the next.
        /// Two messages are logged: one after the port stage and one after the servers.
        /// </summary>
        public void Start()
        {
            StringBuilder msg = new StringBuilder();

            try
            {
                errors.Clear();

                msg.AppendLine("Starting service");

                Trace.WriteLine(modifier.ToString());

                // The worker begins refreshing right away, before any server is listening.
                backgroundWorker1.RunWorkerAsync();


                msg.AppendLine(string.Format("Listen on port {0}",ServerPort.LocalPort));


                // The ScaleServer Port setting, if present, replaces the designer default of 6101.
                // It is assigned before Listening is turned on.
                ServerPort.LocalPort = LocalSettings.ReadInt("ScaleServer", "Port", ServerPort.LocalPort);

                ServerPort.Listening = true;

            }
            catch (Exception ex)
            {

                Trace.WriteLine(ex.Message);
                msg.AppendLine(ex.ToString());
            }
            finally
            {
                foreach (string err in errors)
                {
                    msg.AppendLine(err);

                }

                LogEvent(msg.ToString());
                msg.Clear();
            }

            try
            {

                msg.AppendLine( "Start RO SDK Server");
                StartServer();
              
            }
             catch (Exception ex)
            {

                Trace.WriteLine(ex.Message);
                msg.AppendLine(ex.ToString());
            }

            try
            {
                msg.AppendLine("Start Web Server");
                StartWebServer();
                msg.AppendLine( "Started");
            }
            catch (Exception ex)
            {

                Trace.WriteLine(ex.Message);
                msg.AppendLine(ex.ToString());
            }

            foreach (string err in errors)
            {
                msg.AppendLine(err);
            }

            LogEvent(msg.ToString());
        }

        /// <summary>
        /// Reads the enabled flag, port, name and root path from the WebServer settings section.
        /// When the server is disabled it is not started. Errors go to the shared errors list.
        /// </summary>
        private void StartWebServer()
        {
            try
            {
                if (LocalSettings.ReadBool("WebServer", "Enabled", true))
                {
                    webServer1.Port = LocalSettings.ReadInt("WebServer", "Port", 8080);
                    webServer1.ServerName = LocalSettings.ReadString("WebServer", "Name", "ZENDALIA");
                    webServer1.RootPath = LocalSettings.ReadString("WebServer", "Path", string.Empty);

                    webServer1.Start();
                }
            }
            catch (Exception ex)
            {

                Trace.WriteLine(ex.ToString());
                errors.Add(ex.ToString());
            }
        }

        /// <summary>
        /// Shuts down in this order: web server, RemObjects channel, worker, TCP port, then scales.
        /// CancelAsync only requests cancellation; the worker exits after its current pass.
        /// </summary>
        public void Stop()
        {
            StringBuilder msg = new StringBuilder();

            try
            {
                errors.Clear();

                msg.AppendLine("Stopping Web Server");
                StopWebServer();

                msg.AppendLine("Stopping RO SDK Server");
                StopServer();
               
                msg.AppendLine("Cancel background workders");
                backgroundWorker1.CancelAsync();

                msg.AppendLine("Stop listening");
                ServerPort.Listening = false;
                ServerPort.Shutdown();

                msg.AppendLine("Shut down the scales");
                ShutdownScales();

                msg.AppendLine("Stopped");
            }
            catch (Exception ex)
            {

                Trace.WriteLine(ex.Message);
                msg.AppendLine(ex.ToString());
            }
            finally
            {
                foreach (string err in errors)
                {
                    msg.AppendLine(err);

                }

                LogEvent(msg.ToString());
            }

        }

        private void StopWebServer()
        {
            try
            {
                webServer1.Stop();
            }
            catch (Exception ex)
            {

                Trace.WriteLine(ex.ToString());
                errors.Add(ex.ToString());
            }
        }

        /// <summary>
        /// Sets Data to send on each connection whose id matches. Errors are swallowed, so an
        /// unknown id has no effect.
        /// </summary>
        public void SendToClient(string ConnectionId, string Data)
        {
            try
            {
                foreach (Connection c in ServerPort.Connections.Values)
                {
                    if (c.ConnectionId == ConnectionId)
                        c.DataToSend = Data;
                }
            }
            catch { }
        }

        /// <summary>
        /// The try/catch around each connection keeps a failure on one client from stopping
        /// delivery to the rest.
        /// </summary>
        public void SendToClients(string Data)
        {
            try
            {
                foreach (Connection c in ServerPort.Connections.Values)
                {

                    try
                    {
                        c.DataToSend = Data;
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                    }
                }
            }
            catch { }

        }

        /// <summary>
        /// Every incoming TCP connection is accepted.
        /// </summary>
        private void ServerPort_OnConnectionRequest(object sender, IpdaemonConnectionRequestEventArgs e)
        {
            e.Accept = true;
        }

        /// <summary>
        /// Returns the weight text of the live scale with this id, or "-2" when no scale matches.
        /// </summary>
        public string GetWeight(Guid ScaleID)
        {
            lock (Scales)
            {
                foreach (Scale scale in Scales)
                {
                    if (scale.ScaleID == ScaleID)
                        return scale.GetWeight();
                }
            }

            return "-2";
        }

        /// <summary>
        /// Loops until CancelAsync is called: refresh, copy each scale's weight into
        /// ScaleService.Scales under its lock, then sleep 500 ms.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            while (!backgroundWorker1.CancellationPending)
            {
                try
                {
                    Refresh();

                    // Refresh clears Refreshing in its finally block, so this test passes unless
                    // another Refresh, such as one started through ScaleService.Refresh, is still
                    // running.
                    if (!Refreshing)
                    {
                        lock (ScaleService.Scales)
                        {
                            foreach (ScaleData scl in ScaleService.Scales)
                            {
                                scl.Weight = GetWeight(scl.Oid);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }

                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Creates the RemObjects HTTP channel once, with SOAP, JSON and binary dispatchers
        /// registered under soap, json and bin, then opens it. If the Service section disables it,
        /// nothing is opened. Errors are added to the errors list instead of being thrown.
        /// </summary>
        public void StartServer()
        {
            try
            {

                if (!LocalSettings.ReadBool("Service", "Enabled", true))
                    return;

                if (fServerChannel == null)
                {

                    soapServerMessage = new SoapMessage();
                    jsonServerMessage = new JsonMessage();
                    binMessage = new BinMessage();

                    fServerChannel = new RemObjects.SDK.Server.IpHttpServerChannel();
                    fServerChannel.Port = LocalSettings.ReadInt("Service", "Port", 6003);
                    fServerChannel.SendCrossOriginHeader = true;
                    fServerChannel.Dispatchers.Add("soap", soapServerMessage);
                    fServerChannel.Dispatchers.Add("json", jsonServerMessage);
                    fServerChannel.Dispatchers.Add("bin", binMessage);
                    jsonServerMessage.WrapResult = true;
                    jsonServerMessage.SessionIdAsId = true;
                    jsonServerMessage.SendExtendedException = true;

                }

                fServerChannel.Open();
            }
            catch (Exception ex)
            {

                Trace.WriteLine(ex.ToString());
                errors.Add(ex.ToString());
            }
        }

        /// <summary>
        /// Closes and disposes the channel, then nulls the field so the next StartServer builds a
        /// new one.
        /// </summary>
        public void StopServer()
        {
            try
            {
                if (fServerChannel != null)
                {

                    fServerChannel.Close();

                    fServerChannel.Dispose();
                    fServerChannel = null;

                }
            }
             catch (Exception ex)
            {

                Trace.WriteLine(ex.ToString());
                errors.Add(ex.ToString());
            }
        }

        private void SaveTruck()
        {
          
        }

        private void LogEvent(string msg)
        {
            EventLogger.LogInfo(msg);
        }
        

        
        /// <summary>
        /// The components container holds ServerPort and webServer1, so both are disposed with this
        /// manager; backgroundWorker1 is not in the container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
                
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer setup: wires the connection request and worker handlers and sets defaults that
        /// Start and StartWebServer may override from settings.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServerPort = new nsoftware.IPWorks.Ipdaemon(this.components);
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.webServer1 = new ScaleServerService.WebServer(this.components);
            // 
            // ServerPort
            // 
            this.ServerPort.About = "IP*Works! 2016 [Build 6588]";
            this.ServerPort.LocalPort = 6101;
            this.ServerPort.OnConnectionRequest += new nsoftware.IPWorks.Ipdaemon.OnConnectionRequestHandler(this.ServerPort_OnConnectionRequest);
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            // 
            // webServer1
            // 
            this.webServer1.DefaultDocument = "index.html";
            this.webServer1.InvokeThrough = null;
            this.webServer1.ListenerThreadCount = 5;
            this.webServer1.Port = 8080;
            this.webServer1.RootPath = null;
            this.webServer1.ServerName = "ZENDALIA";
        }
    }
}
