/*
 * Connects to one weighing indicator, either over TCP through ipport1 or over a serial port, and
 * rebuilds its text frames. It parses each frame by StringFormat into Weight, Tare, Motion and
 * Units, and rebroadcasts each parsed weight in BroadcastFormat to every TCP client attached to
 * ServerPort. Start opens the link and runs backgroundWorker1, whose loop closes or reopens the
 * link after five seconds without data and writes timed Ticket captures when Interval is positive.
 * Captures and tare changes are saved through session1, which Open connects from LocalSettings and
 * Close disconnects after each use. Zero and Reboot send commands back to the indicator.
 */
namespace ScaleServerService
{
  using System;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.Threading;

  using DevExpress.Data.Filtering;
  using DevExpress.Xpo;

  using ZylSerialPort;

  using nsoftware.IPWorks;

  using ScaleServerService.Data;

  public partial class Scale : Component
  {
    /// <summary>
    /// InitializeComponent builds the designer components and wires the receive, connect,
    /// disconnect, worker and connection-request handlers.
    /// </summary>
    public Scale()
    {
      this.InitializeComponent();
    }

    /// <summary>
    /// Adds this component to the container before building its own components, so the container
    /// can dispose it with the others.
    /// </summary>
    public Scale(IContainer container)
    {
      container.Add(this);

      this.InitializeComponent();
    }

    /// <summary>
    /// Set by OpenPort and ipport1_OnConnected; cleared by ClosePort, Stop and
    /// ipport1_OnDisconnected. The watchdog in the worker loop reads it to choose between closing
    /// and reopening the link.
    /// </summary>
    public bool Active
    {
      get
      {
        return this._Active;
      }
    }

    /// <summary>
    /// When true, each change of Motion from true to false calls Capture at once.
    /// </summary>
    public bool CaptureOnStable
    {
      get
      {
        return this._CaptureOnStable;
      }
      set
      {
        this._CaptureOnStable = value;
      }
    }

    /// <summary>
    /// Deadline for the next received data. PetTheDog moves it five seconds ahead, and the worker
    /// loop recycles the link once it has passed.
    /// </summary>
    private DateTime WatchDog;

    /// <summary>
    /// Supplies Mode, Baud, Port, DataBits and Parity to OpenPort and ClosePort, so it must be set
    /// before Start.
    /// </summary>
    public ScaleDefinition Configuration { get; set; }

    /// <summary>
    /// Time at which the worker loop next calls Capture; it is read only while Interval is
    /// positive.
    /// </summary>
    private DateTime NextCapture;

    public string Host { get; set; }

    /// <summary>
    /// One-based slot used by FormatOberg and ProcessOberg. FormatOberg skips scales outside 1 to
    /// 4.
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Capture period in minutes, with the fraction turned into seconds by Capture: 2.5 gives 2
    /// minutes 30 seconds. Zero or less turns timed capture off.
    /// </summary>
    public double Interval { get; set; }

    /// <summary>
    /// Start opens ServerPort only when this is true and ListenPort is above zero.
    /// </summary>
    public bool Listen { get; set; }

    public int ListenPort { get; set; }

    /// <summary>
    /// First character of the last 11-character BTEK frame. A space means positive, and any other
    /// character makes ProcessBtek negate the weight.
    /// </summary>
    public char Polarity
    {
      get
      {
        return this._Polarity;
      }
    }

    /// <summary>
    /// Remote TCP port in TCP mode. In serial mode a value below 1 stops OpenPort from opening,
    /// while the COM number comes from Configuration.Port.
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// XML sends Zero through diadeXml1; any other value sends raw commands on ipport1, chosen by
    /// StringFormat.
    /// </summary>
    public ScaleDefinition.Protocols Protocol { get; set; }

    public Guid ScaleID { get; set; }

    public string ScaleName { get; set; }

    /// <summary>
    /// Last character of the last BTEK frame; 'M' sets Motion.
    /// </summary>
    public char Status
    {
      get
      {
        return this._Status;
      }
    }

    /// <summary>
    /// Chooses the outgoing format, apart from StringFormat, which chooses the parser for incoming
    /// frames.
    /// </summary>
    public ScaleDefinition.StringFormatType BroadcastFormat { get; set; }

    public ScaleDefinition.StringFormatType StringFormat { get; set; }

    private bool _Active;

    private bool _CaptureOnStable = false;

    private char _Polarity = ' ';

    private char _Status = ' ';
    
    public bool Motion
    {
      get
      {
        return this._Motion;
      }
      set
      {
        // Unchanged values are ignored, so a run of stable frames calls Capture only once, on the
        // change from motion to stable.
        if (value != this._Motion)
        {
          this._Motion = value;
          
          if ((this.CaptureOnStable) && (!value))
          {
            Trace.WriteLine("CaptureOnStable");
            
            this.Capture();
          }
        }
      }
    }
    
    public string Units { get; set; }
    
    public double Tare
    {
      get
      {
        return this._Tare;
      }
      set
      {
        // The database is written only when the value changes and is positive. Resetting to zero,
        // as Stop and ProcessOberg do, never reaches SaveTare.
        if (value != this._Tare)
        {
          this._Tare = value;
      
          if (this.Tare > 0)
            this.SaveTare();
        }
      }
    }
    
    public double Weight
    {
      get
      {
        return this._Weight;
      }
      // Every assignment broadcasts, even an unchanged value, so each parsed frame reaches the
      // clients. The watchdog and the disconnect handler write the field directly, which sets -1
      // without a broadcast.
      set
      {
        this._Weight = value;
        
        this.BroadcastWeight();
      }
    }

    /// <summary>
    /// Loads the ScaleDefinition whose Oid equals ScaleID and writes Tare and TareDate only when
    /// the stored tare differs. Errors are traced, and the session is closed in finally whether the
    /// save succeeded or not.
    /// </summary>
    private void SaveTare()
    {
      try
      {
        Trace.WriteLine($"tare={this.Tare}");

        this.Open();

        var ss = this.session1.FindObject<ScaleDefinition>(new BinaryOperator("Oid", this.ScaleID));
        
        if ((ss != null) && (ss.Tare != this.Tare))
        {
          Trace.WriteLine($"Updating scale {ss.Index} tare to {this.Tare}");

          ss.Tare = this.Tare;
          
          ss.TareDate = DateTime.Now;
          
          ss.Save();
        }
      }
      catch (Exception e)
      {
        Trace.WriteLine(e.ToString());
      }
      finally
      {
        this.Close();
      }
    }
    
    /// <summary>
    /// Extended goes out in the FormatBilanciaiString layout. BTEK and every format not listed fall
    /// to the default FormatBtek layout.
    /// </summary>
    private void BroadcastWeight()
    {
      try
      {
        switch (this.BroadcastFormat)
        {
          case ScaleDefinition.StringFormatType.Extended:
            this.SendToClients(this.FormatBilanciaiString());
            break;
            
          case ScaleDefinition.StringFormatType.Toledo:
            this.SendToClients(this.FormatToledoString());
            break;
            
          case ScaleDefinition.StringFormatType.ZM305:
            this.SendToClients(this.FormatZM305String());
            break;
            
          case ScaleDefinition.StringFormatType.Oberg:
            this.SendToClients(this.FormatOberg());
            break;
            
          default:
            this.SendToClients(this.FormatBtek());
            break;
        }
      }
      catch (Exception e)
      {
        Trace.WriteLine(e.ToString());
      }
    }
    
    /// <summary>
    /// Puts up to four scales from ScaleManager on one line, at slot Index-1; empty slots stay 0.
    /// For example, scale 2 with weight 150 and tare 20 fills the second field as "150-20".
    /// </summary>
    private string FormatOberg()
    {
      var w = new double[4];
      var t = new double[4];

      foreach (var s in ScaleManager.Instance.Scales)
      {
        if ((s.Index < 1) || (s.Index >4))
          continue;

        t[s.Index - 1] = s.Tare;
        w[s.Index - 1] = s.Weight;
      }

      return $"\u0002{w[0]}-{t[0]},{w[1]}-{t[1]},{w[2]}-{t[2]},{w[3]}-{t[3]}\r\n";
    }
    
    /// <summary>
    /// Status is M in motion, Z when stable at zero weight, and a space otherwise. The unit is K
    /// for "kg" and L for anything else. For example, 12.5 kg stable gives STX, "    12.5", "KG", a
    /// space, then CR LF.
    /// </summary>
    private string FormatBtek()
    {
      var u = ' ';
      var v = 'L';
      
      if (this.Motion)
        u = 'M';
      else
        if (this.Weight == 0)
          u = 'Z';
      
      if (this.Units == "kg")
        v = 'K';
        
      return string.Format("{0}{1,8}{2}{3}{4}\r\n", (char)2, this.Weight, v, 'G', u);
    }

    /// <summary>
    /// Sets flag bits in a status character that starts as a space (32): 8 for motion, 2 for a
    /// negative weight, 16 for kg. Motion in kg gives 32|8|16 = 56, the character '8'.
    /// ProcessToledo reads the same bits back.
    /// </summary>
    private string FormatToledoString()
    {
      var a = 41;
      
      var a1 = (int)' ';
      
      if (this.Motion)
        a1 |= 8;
        
      if (this.Weight < 0)
        a1 |= 2;
        
      if (this.Units == "kg")
        a1 |= 16;
        
      var a2 = (int)' ';
      
      return string.Format("\u0002{0}{1}{2}{3,6}{4,6}\r\n", (char)a, (char)a1, (char)a2, this.Weight, this.Tare);
    }

    private string FormatZM305String()
    {
      return string.Format(" {0,8} {1} G\r\n", this.Weight, this.Units);
    }

    /// <summary>
    /// Builds three lines, for gross, tare and net, where net is Weight minus Tare.
    /// </summary>
    private string FormatGSEString()
    {
      return string.Format("\u0002{0} {1} Gross\r\n{2} {1} Tare\r\n{3} {1} Net\r\n", this.Weight, this.Units, this.Tare, this.Weight - this.Tare);
    }
    
    private string FormatBilanciaiString()
    {
      var b = new[] {
        '\x00',
        '\x00',
        '\x00',
        '\x01'
      };
        
      // b[0] is '8' at zero weight, '6' when there is a tare, and NUL otherwise. b[1] is '2' only
      // when stable.
      if (this.Weight == 0)
        b[0] = '8';
      else
        if (this.Tare > 0)
          b[0] = '6';
      
      if (!this.Motion)
        b[1] = '2';
      
      // Sends net (Weight minus Tare) and tare as whole numbers of at least two digits,
      // right-aligned in 9 places. Weight 1250.4 with Tare 250 gives net "     1000" and tare "
      // 250". ProcessExtended adds the tare back when it reads this layout.
      return string.Format("${0,9:#######00} {1,9:#######00} {2} {3}{4}{5}{6}\r\n", this.Weight - this.Tare, this.Tare, this.Units, b[0], b[1], b[2], b[3]);
    }

    /// <summary>
    /// Holds the frame being built. STX or LF restarts it, and CR hands it to ProcessData, which
    /// then clears it. The serial and TCP receive handlers share it.
    /// </summary>
    private string data = string.Empty;

    /// <summary>
    /// Does nothing when already active. The serial port object is created before OpenPort, which
    /// needs it in serial mode. PetTheDog then gives five seconds before the watchdog acts. Setting
    /// NextCapture to now makes the first timed capture run on the worker's first pass.
    /// </summary>
    public void Start()
    {
      try
      {
        if (this.Active)
          return;
      
        this.CreatePort();
      
        this.OpenPort();
      
        this.PetTheDog();
      
        if (this.Interval > 0)
          this.NextCapture = DateTime.Now;
        
        this.backgroundWorker1.RunWorkerAsync();

        if ((this.Listen) && (this.ListenPort > 0))
        {
          this.ServerPort.LocalPort = this.ListenPort;
          
          Trace.WriteLine($"Listen on port {this.ServerPort.LocalPort}");
          
          this.ServerPort.Listening = true;
        }
      }
      catch (Exception e)
      {
        Trace.WriteLine($"{this.Host}:{this.Port} '{e.Message}'");
      }
    }

    /// <summary>
    /// Serial port object, created by Start and disposed and nulled by Stop.
    /// </summary>
    private SerialPort port = null;

    /// <summary>
    /// The three try blocks are independent, so a failure in one step does not skip the rest. Tare
    /// and Weight are zeroed, with a broadcast, and the link and session are closed only while
    /// ipport1 is connected. Active is always cleared, the serial port disposed and the listener
    /// shut down.
    /// </summary>
    public void Stop()
    {
      try
      {
        this.backgroundWorker1.CancelAsync();

        if (this.ipport1.Connected)
        {
          this.Tare = 0;

          this.Weight = 0;

          this.ClosePort();

          this.Close();
        }
      }
      catch (Exception e)
      {
        Trace.WriteLine($"{this.Host}:{this.Port} '{e.Message}'");
      }

      try
      {
        this._Active = false;

        this.DisposeOfPort();
      }
      catch (Exception e)
      {
        Trace.WriteLine($"{this.Host}:{this.Port} '{e.Message}'");
      }
      
      try
      {
        this.ServerPort.Listening = false;
        
        this.ServerPort.Shutdown();
      }
      catch (Exception e)
      {
        Trace.WriteLine($"{this.Host}:{this.Port} '{e.Message}'");
      }
    }

    /// <summary>
    /// Each call makes a new SerialPort and subscribes port_Received to it.
    /// </summary>
    void CreatePort()
    {
      this.port = new SerialPort();

      this.port.Received += this.port_Received;
    }

    /// <summary>
    /// Setting the field to null makes the null checks in OpenPort and ClosePort skip the serial
    /// port.
    /// </summary>
    void DisposeOfPort()
    {
      if (this.port != null)
      {
        this.port.Dispose();
      
        this.port = null;
      }
    }

    /// <summary>
    /// Resets the watchdog, sends every received byte to all clients at once as raw text, and then
    /// applies the same framing as ipport1_OnDataIn. ConvertFromUtf32 maps each byte value 0 to 255
    /// to the character with the same code.
    /// </summary>
    void port_Received(object sender, DataEventArgs e)
    {
      try
      {
        this.PetTheDog();

        for (int i = 0; i < e.Buffer.Length; i++)
        {
          var d = e.Buffer[i];
          
          var s = Char.ConvertFromUtf32(d);
          
          var t = s[0];
          
          this.SendToClients(t.ToString());
          
          if ((t == (char)2) || (t == '\n'))
            this.data = string.Empty;
          else
            if (t == '\r')
              this.ProcessData();
            else
              this.data += t.ToString();
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine($"{this.Host}:{this.Port} '{ex.Message}'");
      }
    }

    /// <summary>
    /// Returns the weight and units separated by a space, for example "12.5 kg".
    /// </summary>
    public string GetWeight()
    {
      return string.Format("{0} {1}", this.Weight, this.Units);
    }
    
    /// <summary>
    /// Uses the same framing as port_Received but does not echo raw data to the clients.
    /// </summary>
    private void ipport1_OnDataIn(object sender, IpportDataInEventArgs e)
    {
      try
      {
        this.PetTheDog();
    
        for (int j = 0; j < e.Text.Length; j++)
        {
          var c = e.Text[j];
    
          if ((c == (char)2) || (c == '\n'))
            this.data = string.Empty;
          else
            if (c == '\r')
              this.ProcessData();
            else
              this.data += c.ToString();
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine($"{this.Host}:{this.Port} '{ex.Message}'");
      }
    }

    private void ProcessData()
    {
      try
      {
        switch (this.StringFormat)
        {
          case ScaleDefinition.StringFormatType.BTEK:
            this.ProcessBtek();
    
            break;
    
          case ScaleDefinition.StringFormatType.Extended:
            this.ProcessExtended();
    
            break;
    
          case ScaleDefinition.StringFormatType.ZM305:
            this.ProcessZM305();
    
            break;
    
          case ScaleDefinition.StringFormatType.Toledo:
            this.ProcessToledo();
    
            break;
            
          case ScaleDefinition.StringFormatType.Oberg:
            this.ProcessOberg();
    
            break;
    
          default:
            this.ProcessGeneric();
            
            break;
        }
      }
      catch (Exception e)
      {
        Trace.WriteLine($"{this.Host}:{this.Port} '{e.Message}'");
      }

      this.data = string.Empty;
    }

    /// <summary>
    /// One frame carries up to four scales as comma-separated "weight:tare" pairs, always in lb and
    /// stable. An empty frame resets every scale in ScaleManager to zero.
    /// </summary>
    void ProcessOberg()
    {
      this.Units = "lb";

      this.Motion = false;

      if (string.IsNullOrEmpty(this.data))
      {
        foreach (var s in ScaleManager.Instance.Scales)
        {
          s.Motion = this.Motion;

          s.Units = this.Units;

          s.Tare = 0;

          s.Weight = 0;
        }
      }
      else
      {
        var a = this.data.Split(new[] {','});

        var t = new double[4];

        var w = new double[4];

        int n = 0;
    
        foreach (var s in a)
        {
          var p = s.Split(new[] {':'});
    
          if ((p == null) || (p.Length != 2))
          {
            // A malformed pair still uses up its slot, so later pairs keep their places.
            // "100:10,,250:0" fills slot 1 with 100/10, leaves slot 2 at 0, and fills slot 3 with
            // 250/0.
            n++;
          }
          else
          {
            t[n] = Convert.ToDouble(p[1]);
          
            w[n++] = Convert.ToDouble(p[0]);
          }
        }
    
        // Only scales set to the Oberg format take their slot. Tare is assigned before Weight so
        // the broadcast from the Weight setter carries the new tare. An index outside 1 to 4
        // throws and is traced for that scale only.
        foreach (var s in ScaleManager.Instance.Scales)
        {
          var j = s.Index - 1;
    
          if (s.StringFormat == ScaleDefinition.StringFormatType.Oberg)
          {
            try
            {
              s.Motion = this.Motion;
    
              s.Units = this.Units;
    
              s.Tare = t[j];
    
              s.Weight = w[j];
            }
            catch (Exception e)
            {
              Trace.WriteLine(e.ToString());
            }
          }
        }
      }
    }
    
    /// <summary>
    /// Keeps only digits, '.' and '-' and converts them, so "GS  -12.50 lb" gives -12.5. A frame
    /// with none of these gives 0. Motion is set to false and Units to empty.
    /// </summary>
    void ProcessGeneric()
    {
      var d = string.Empty;

      for (int i = 0; i < data.Length; i++)
      {
        if ((data[i] >= '0' && data[i] <= '9') || (data[i] == '.') || (data[i] == '-'))
          d += data[i].ToString();
      }

      if (string.IsNullOrEmpty(d))
        Weight = 0;
      else
        this.Weight = Convert.ToDouble(d);

      this.Motion = false;

      this.Units = string.Empty;
    }

    /// <summary>
    /// Framing has already removed the STX, so data[1] is the status character and positions 3 to 8
    /// hold the weight. Frames shorter than 10 characters are ignored. Tare is not read from this
    /// format.
    /// </summary>
    private void ProcessToledo()
    {
      if ((string.IsNullOrEmpty(data)) || (data.Length < 10))
        return;

      byte b2 = (byte)data[1];

      var ctW = data.Substring(3, 6);

      var w = Convert.ToDouble(ctW.Trim());

      // Bit 2 marks a negative weight, bit 8 motion, and bit 16 kg (otherwise lb). A status of '8'
      // (56 = 32+16+8) means positive, in motion, kg.
      if ((b2 & 2) == 2)
        this.Weight = -w;
      else
        this.Weight = w;

      this.Motion = (b2 & 8) == 8;

      if ((b2 & 16) == 16)
        this.Units = "kg";
      else
        this.Units = "lb";
    }

    /// <summary>
    /// An empty frame resets weight, motion and units. Otherwise the first space-separated token is
    /// the weight and the next is the units: " 1234.5 lb G" gives 1234.5 and "lb". Trimmed text
    /// with no space changes nothing.
    /// </summary>
    private void ProcessZM305()
    {
      if (string.IsNullOrEmpty(data))
      {
        this.Weight = 0;
        
        this.Motion = false;

        this.Units = string.Empty;
      }

      var s = data.Trim();

      var n = s.IndexOf(' ');
    
      if ((string.IsNullOrEmpty(s)) || (n < 0))
        return;

      var w = s.Substring(0, n).Trim();
    
      this.Weight = Convert.ToDouble(w);

      s = s.Remove(0, n).Trim();

      if (string.IsNullOrEmpty(s))
        return;

      n = s.IndexOf(' ');

      if (n > 0)
        this.Units = s.Substring(0, n).Trim();
      else
        this.Units = s;
    }

    /// <summary>
    /// Reads fixed columns and needs at least 28 characters: net at 1 to 9, tare at 12 to 19, units
    /// at 21 and 22, and a status byte at 25 whose bit 2, when clear, means motion. Weight is
    /// stored as net plus tare, the gross value.
    /// </summary>
    void ProcessExtended()
    {
      if (this.data.Length < 28)
        return;

      this.Units = this.data.Substring(21, 2);

      var t = this.data.Substring(12, 8).Trim();

      this.Tare = Convert.ToDouble(t);

      var w = this.data.Substring(1, 9).Trim();

      var x = Convert.ToDouble(w);

      var b = (byte)data[25];

      var z = (b & 2);

      this.Motion = (z == 0);

      this.Weight = x + this.Tare;
    }

    /// <summary>
    /// Needs exactly 11 characters: [0] polarity, [2..7] six weight digits, [8] 'L' for lb (else
    /// kg), [10] status. A frame such as space, G, "001250", "L", "G", space reads as 1250 lb,
    /// positive and stable.
    /// </summary>
    void ProcessBtek()
    {
      if (this.data.Length != 11)
        return;

      _Polarity = this.data[0];

      _Status = this.data[10];

      if (this.data[8] == 'L')
        this.Units = "lb";
      else
        this.Units = "kg";

      string w = this.data.Substring(2, 6);

      double x;

      if (this.Polarity == ' ')
        x = Convert.ToDouble(w);
      else
        x = -(Convert.ToDouble(w));

      this.Motion = (_Status == 'M');

      this.Weight = x;
    }

    /// <summary>
    /// Active is cleared in finally even when closing fails, so the next watchdog expiry tries to
    /// reopen.
    /// </summary>
    void ClosePort()
    {
      try
      {
        if (this.Configuration.Mode == ScaleDefinition.ScaleMode.TCP)
        {
          Trace.WriteLine($"Closing {this.Host}:{this.Port}");

          this.ipport1.Disconnect();
        }
        else
        {
          if ((this.port != null) && (this.Port > 0))
          {
            Trace.WriteLine($"Closing COM{this.Port}");

            this.port.Close();
          }
        }
      }
      catch (Exception e)
      {
        Trace.WriteLine($"{this.Host}:{this.Port} '{e.Message}'");
      }
      finally
      {
        this._Active = false;
      }
    }

    /// <summary>
    /// In TCP mode this connects ipport1. In serial mode it returns early, leaving Active as it
    /// was, when there is no port object or Port is below 1. Otherwise it configures the port and
    /// opens it. PetTheDog runs in finally, so the watchdog waits five seconds after any attempt.
    /// </summary>
    void OpenPort()
    {
      try
      {
        if (this.Configuration.Mode == ScaleDefinition.ScaleMode.TCP)
        {
          Trace.WriteLine($"Opening {this.Host}:{this.Port}");

          this.ipport1.Connect(this.Host, this.Port);
        }
        else
        {
          if ((this.port == null) || (this.Port < 1))
            return;

          Trace.WriteLine($"Opening COM{this.Port}");

          // Any baud rate not listed, 9600 included, falls back to 9600.
          switch ((int)this.Configuration.Baud)
          {
            case 300 :
              this.port.BaudRate = SerialPort.SerialBaudRate.Baud_300;
              break;

            case 600 :
              this.port.BaudRate = SerialPort.SerialBaudRate.Baud_600;
              break;

            case 1200 :
              this.port.BaudRate = SerialPort.SerialBaudRate.Baud_1200;
              break;

            case 2400 :
              this.port.BaudRate = SerialPort.SerialBaudRate.Baud_2400;
              break;

            case 4800 :
              this.port.BaudRate = SerialPort.SerialBaudRate.Baud_4800;
              break;

            case 19200 :
              this.port.BaudRate = SerialPort.SerialBaudRate.Baud_19200;
              break;

            case 38400 :
              this.port.BaudRate = SerialPort.SerialBaudRate.Baud_38400;
              break;

            case 57600 :
              this.port.BaudRate = SerialPort.SerialBaudRate.Baud_57600;
              break;

            case 115200 :
              this.port.BaudRate = SerialPort.SerialBaudRate.Baud_115200;
              break;

            default :
              this.port.BaudRate = SerialPort.SerialBaudRate.Baud_9600;
              break;
          }

          // COM numbers outside 1 to 10 give Comm_None, which skips Open below while Active is
          // still set to true.
          switch (this.Configuration.Port)
          {
            case 1:
              this.port.Port = SerialPort.SerialCommPort.Comm_1;
            break;

            case 2:
              this.port.Port = SerialPort.SerialCommPort.Comm_2;
            break;

            case 3:
              this.port.Port = SerialPort.SerialCommPort.Comm_3;
            break;

            case 4:
              this.port.Port = SerialPort.SerialCommPort.Comm_4;
            break;

            case 5:
              this.port.Port = SerialPort.SerialCommPort.Comm_5;
            break;

            case 6:
              this.port.Port = SerialPort.SerialCommPort.Comm_6;
            break;

            case 7:
              this.port.Port = SerialPort.SerialCommPort.Comm_7;
            break;

            case 8:
              this.port.Port = SerialPort.SerialCommPort.Comm_8;
            break;

            case 9:
              this.port.Port = SerialPort.SerialCommPort.Comm_9;
            break;

            case 10:
              this.port.Port = SerialPort.SerialCommPort.Comm_10;
            break;

            default:
              this.port.Port = SerialPort.SerialCommPort.Comm_None;
            break;
          }

          // Seven data bits only when configured as 7; every other value gives eight.
          if (this.Configuration.DataBits == 7)
            this.port.DataWidth = SerialPort.SerialDataWidth.SevenBits;
          else
            this.port.DataWidth = SerialPort.SerialDataWidth.EightBits;

          switch (this.Configuration.Parity)
          {
            case ScaleDefinition.ScaleParity.Even:
              this.port.ParityBits = SerialPort.SerialParityBits.Even;
              break;
            case ScaleDefinition.ScaleParity.Odd:
              this.port.ParityBits = SerialPort.SerialParityBits.Odd;
              break;
            default:
              this.port.ParityBits = SerialPort.SerialParityBits.None;
              break;
          }
          
          if (this.port.Port != SerialPort.SerialCommPort.Comm_None)
            this.port.Open();
        }

        this._Active = true;
      }
      catch (Exception ex)
      {
        Trace.WriteLine(ex.ToString());
      }
      finally
      {
        this.PetTheDog();
      }
    }

    /// <summary>
    /// Moves the watchdog deadline five seconds past now.
    /// </summary>
    private void PetTheDog()
    {
      this.WatchDog = DateTime.Now.AddSeconds(5);
    }

    private string Cmd = string.Empty;

    /// <summary>
    /// Runs until Stop calls CancelAsync, checking about once a second. On watchdog expiry it sets
    /// the weight to -1 without a broadcast and toggles the link: an active link is closed, and the
    /// next expiry five seconds later reopens it.
    /// </summary>
    private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
    {
      while(!this.backgroundWorker1.CancellationPending)
      {
        try
        {
          if (DateTime.Now > this.WatchDog)
          {
            this._Weight = -1;
            
            if (this.Active)
              this.ClosePort();
            else
              this.OpenPort();

            this.PetTheDog();
          }
        }
        catch (Exception ex)
        {
          Trace.WriteLine($"{this.Host}:{this.Port} '{ex.Message}'");
        }

        try
        {
          if ((this.Interval > 0) && (DateTime.Now > this.NextCapture))
            this.Capture();
        }
        catch (Exception ex)
        {
          Trace.WriteLine($"{this.Host}:{this.Port} '{ex.Message}'");
        }

        Thread.Sleep(1000);
      }
    }

    void LogEvent(string msg)
    {
      EventLogger.LogInfo(msg);
    }

    /// <summary>
    /// NextCapture is set before the database work, so a failed save still waits a full interval.
    /// Interval 1.25 gives m = 1 and si = 15. The Ticket stores the date, the time, the scale found
    /// by ScaleID, Weight and Units.
    /// </summary>
    private void Capture()
    {
      try
      {
        var s = string.Empty;
      
        if (this.Interval > 0)
        {
          var m = (int)this.Interval;
          
          var si = (int)((this.Interval - m) * 60);
          
          this.NextCapture = DateTime.Now.AddMinutes(m).AddSeconds(si);
          
          s = $"Next capture in {m}:{si} ({this.NextCapture:MM/dd/yyyy hh:mm:ss tt})";
        }
        
        this.Open();

        this.LogEvent($"Capture {this.ScaleName}: {this.Weight}\r\n{s}");

        var t = new Ticket(this.session1)
        {
          Date = DateTime.Now.Date, 
          Time = DateTime.Now
        };

        t.Scale = (ScaleDefinition)this.session1.FindObject(typeof(ScaleDefinition), new BinaryOperator("Oid", this.ScaleID, BinaryOperatorType.Equal));
      
        t.Weight = this.Weight;
      
        t.Units = this.Units;
      
        t.Save();
      }
      catch (Exception e)
      {
        this.LogEvent($"{this.Host}:{this.Port} '{e.Message}'");
      }
      finally
      {
        this.Close();
      }
    }

    /// <summary>
    /// Provider 0 uses a VistaDB5 file named by Catalog, in the folder of LocalSettings.FileName.
    /// Any other provider builds a SQL Server string with pooling off.
    /// </summary>
    private void Open()
    {
      try
      {
        var d = LocalSettings.ReadInt("Database", "Provider", 0);

        var c = LocalSettings.ReadString("Database", "Catalog", @"ScaleRelay.vdb5");
        
        var u = LocalSettings.ReadString("Database", "UserID", string.Empty);
        
        var p = LocalSettings.ReadString("Database", "Password", string.Empty);

        var h = LocalSettings.ReadString("Database", "DataSource", @".\SQLEXPRESS");

        var n = LocalSettings.ReadInt("Database", "Port", 0);
        
        if (d == 0)
        {
          this.session1.ConnectionString = $"XpoProvider=VistaDB5;Data Source={System.IO.Path.GetDirectoryName(ScaleServerService.LocalSettings.FileName)}\\{c}";
        }
        else
        {
          this.session1.ConnectionString = $"Initial Catalog={c};Data Source={h}";
           
          // A positive Port is appended to Data Source, so h ".\SQLEXPRESS" with n 1500 becomes
          // "Data Source=.\SQLEXPRESS,1500".
          if (n > 0)
            this.session1.ConnectionString = $"{this.session1.ConnectionString},{n}";
          
          // With no user ID the connection uses Windows integrated security; otherwise the user ID
          // and password are appended.
          if (string.IsNullOrEmpty(u))
            this.session1.ConnectionString = "Integrated Security=SSPI;Pooling=false;" + this.session1.ConnectionString;
          else
            this.session1.ConnectionString = $"{this.session1.ConnectionString};User ID={u};Password={p};Pooling=false";
        }

        this.session1.Connect();
      }
      catch (Exception e)
      {
        this.LogEvent($"{this.Host}:{this.Port} '{e.Message}'");
      }
    }

    /// <summary>
    /// Pairs with Open in SaveTare and Capture. Errors go to the event log, not to Trace.
    /// </summary>
    private void Close()
    {
      try
      {
        this.session1.Disconnect();
      }
      catch (Exception e)
      {
        this.LogEvent($"{this.Host}:{this.Port} '{e.Message}'");
      }
    }
    
    /// <summary>
    /// Points diadeXml1 at Host, opens it, sends the reboot and always closes it.
    /// </summary>
    public void Reboot()
    {
      try
      {
        this.diadeXml1.Host = this.Host;
        
        this.diadeXml1.Open();
        
        this.diadeXml1.Reboot();
      }
      catch (Exception e)
      {
        Trace.WriteLine($"{this.Host}:{this.Port} '{e.Message}'");
      }
      finally
      {
        this.diadeXml1.Close();
      }
    }

    public void Zero()
    {
      try
      {
        // XML zeroes through diadeXml1 with ScaleName. Other protocols write commands to ipport1:
        // "Z" for BTEK, or three CR-ended commands 200 ms apart for Extended.
        if (this.Protocol == ScaleDefinition.Protocols.XML)
        {
          this.diadeXml1.Host = this.Host;
          
          this.diadeXml1.Open();
          
          this.diadeXml1.ZeroScale(this.ScaleName);
        }
        else
        {
          switch (this.StringFormat)
          {
            case ScaleDefinition.StringFormatType.BTEK:
              this.ipport1.DataToSend = "Z";
              break;

            case ScaleDefinition.StringFormatType.Extended:
              this.ipport1.DataToSend = "EX\r";

              Thread.Sleep(200);

              this.ipport1.DataToSend = "AZ\r";

              Thread.Sleep(200);

              this.ipport1.DataToSend = "SX\r";
              break;

            default:
              Trace.WriteLine("Unsupported");
              break;
          }
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine($"{this.Host}:{this.Port} '{ex.Message}'");
      }
      finally
      {
        this.diadeXml1.Close();
      }
    }
    
    private void ipport1_OnReadyToSend(object sender, IpportReadyToSendEventArgs e)
    {
    }

    /// <summary>
    /// Clears Active so the next watchdog expiry reopens the link. It writes -1 to the field, which
    /// does not broadcast.
    /// </summary>
    private void ipport1_OnDisconnected(object sender, IpportDisconnectedEventArgs e)
    {
      try
      {
        this._Active = false;

        this._Weight = -1;
      }
      catch (Exception ex)
      {
        Trace.WriteLine($"{this.Host}:{this.Port} '{ex.Message}'");
      }
    }

    private void ipport1_OnConnected(object sender, IpportConnectedEventArgs e)
    {
      this._Active = true;
    }

    /// <summary>
    /// Every incoming client connection is accepted.
    /// </summary>
    private void ServerPort_OnConnectionRequest(object sender, IpdaemonConnectionRequestEventArgs e)
    {
      e.Accept = true;
    }

    /// <summary>
    /// Sends only to the connection whose id matches. All errors are silently discarded.
    /// </summary>
    public void SendToClient(string ConnectionId, string Data)
    {
      try
      {
        foreach (Connection c in this.ServerPort.Connections.Values)
        {
          if (c.ConnectionId == ConnectionId)
            c.DataToSend = Data;
        }
      }
      catch
      {
      }
    }

    public void SendToClients(string Data)
    {
      try
      {
        // A failure on one client is traced and the loop goes on to the rest. Errors outside the
        // loop body are discarded.
        foreach (Connection c in this.ServerPort.Connections.Values)
        {
          try
          {
            c.DataToSend = Data;
          }
          catch (Exception e)
          {
            Trace.WriteLine($"{this.Host}:{this.Port} '{e.Message}'");
          }
        }
      }
      catch
      {
      }
    }
    
    private bool _Motion = false;
    
    private double _Tare = 0;
    
    private double _Weight = 0;
  }
}
