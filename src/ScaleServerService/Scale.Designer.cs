namespace ScaleServerService
{
  using System.ComponentModel;

  using DevExpress.Xpo;

  using nsoftware.IPWorks;

  public partial class Scale
  {
    private Ipport ipport1;

    private BackgroundWorker backgroundWorker1;

    private Session session1;

    private DiadeXml diadeXml1;

    private Ipdaemon ServerPort;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (this.components != null))
      {
        this.components.Dispose();
      }

      base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
            this.components = new System.ComponentModel.Container();
            this.ipport1 = new nsoftware.IPWorks.Ipport(this.components);
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.session1 = new DevExpress.Xpo.Session(this.components);
            this.diadeXml1 = new ScaleServerService.DiadeXml(this.components);
            this.ServerPort = new nsoftware.IPWorks.Ipdaemon(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.session1)).BeginInit();
            // 
            // ipport1
            // 
            this.ipport1.About = "IP*Works! 2016 [Build 6588]";
            this.ipport1.OnConnected += new nsoftware.IPWorks.Ipport.OnConnectedHandler(this.ipport1_OnConnected);
            this.ipport1.OnDataIn += new nsoftware.IPWorks.Ipport.OnDataInHandler(this.ipport1_OnDataIn);
            this.ipport1.OnDisconnected += new nsoftware.IPWorks.Ipport.OnDisconnectedHandler(this.ipport1_OnDisconnected);
            this.ipport1.OnReadyToSend += new nsoftware.IPWorks.Ipport.OnReadyToSendHandler(this.ipport1_OnReadyToSend);
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            // 
            // session1
            // 
            this.session1.IsObjectModifiedOnNonPersistentPropertyChange = null;
            this.session1.TrackPropertiesModifications = false;
            // 
            // diadeXml1
            // 
            this.diadeXml1.Host = "192.168.33.154";
            this.diadeXml1.InvokeThrough = null;
            this.diadeXml1.Port = 5001;
            // 
            // ServerPort
            // 
            this.ServerPort.About = "IP*Works! 2016 [Build 6588]";
            this.ServerPort.OnConnectionRequest += new nsoftware.IPWorks.Ipdaemon.OnConnectionRequestHandler(this.ServerPort_OnConnectionRequest);
            ((System.ComponentModel.ISupportInitialize)(this.session1)).EndInit();
        }

    #endregion
  }
}
