/*
 * Maps scale setups and weight readings onto database tables through XPO: ScaleDefinition is
 * stored as "Scale" and Ticket as "ScaleReading". Both derive from RelayObject and take a Session
 * when constructed, so each instance belongs to one XPO session. Most properties write through
 * SetPropertyValue, which records the change and raises a notification. A Ticket points at one
 * ScaleDefinition, and assigning that reference copies the scale's Name and Description onto the
 * ticket, so the reading keeps them as its own stored text.
 */
using DevExpress.Xpo;
using System.ComponentModel;

namespace ScaleServerService.Data
{
    [Persistent("Scale")]
    [DefaultProperty("Name")]
    public class ScaleDefinition : RelayObject
    {
        /// <summary>
        /// The values are fixed explicitly, and XPO stores an enum as its integer, so renumbering
        /// them would change the meaning of rows already saved.
        /// </summary>
        public enum Protocols : int
        {
            Standard = 0,
            XML = 1
        }

        public enum StringFormatType : int
        {
            /// <summary>
            /// The members take 0 to 5 in order, with BTEK as 0 and Oberg as 5, so inserting one
            /// mid-list would shift the stored value of every member after it.
            /// </summary>
            BTEK, Extended, Generic, ZM305, Toledo, Oberg
        }

        public enum ScaleMode : int
        {
            TCP, COM
        }

        public enum ScaleParity : int
        {
            None, Odd, Even
        }

        public ScaleDefinition(Session session) :
            base(session)
        { }

        /// <summary>
        /// XPO calls this only for newly created objects, not for ones loaded from the database, so
        /// defaults for a new scale belong here, after the base call.
        /// </summary>
        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }

        /// <summary>
        /// Baud, like DataBits, Listen, ListenPort, Mode and Parity, is a plain auto-property, so
        /// setting it raises no change notification the way the SetPropertyValue setters do.
        /// </summary>
        public double Baud { get; set; }

        private StringFormatType _BroadcastFormat;
        public StringFormatType BroadcastFormat
        {
            get { return _BroadcastFormat; }
            set { SetPropertyValue(nameof(BroadcastFormat), ref _BroadcastFormat, value); }
        }

        public int DataBits { get; set; }

        private bool _CaptureOnStable;
        public bool CaptureOnStable
        {
            get { return _CaptureOnStable; }
            set { SetPropertyValue(nameof(CaptureOnStable), ref _CaptureOnStable, value); }
        }

        private string _Description;
        public string Description
        {
            get { return _Description; }
            set { SetPropertyValue(nameof(Description), ref _Description, value); }
        }

        private string _Host;
        public string Host
        {
            get { return _Host; }
            set { SetPropertyValue(nameof(Host), ref _Host, value); }
        }

        private int _Index;
        public int Index
        {
            get { return _Index; }
            set { SetPropertyValue(nameof(Index), ref _Index, value); }
        }

        private double _Interval;
        public double Interval
        {
            get { return _Interval; }
            set { SetPropertyValue(nameof(Interval), ref _Interval, value); }
        }

        public bool Listen { get; set; }
        public int ListenPort { get; set; }

        public ScaleMode Mode { get; set; }

        private string _Name;
        public string Name
        {
            get { return _Name; }
            set { SetPropertyValue(nameof(Name), ref _Name, value); }
        }

        public ScaleParity Parity { get; set; }

        private int _Port;
        public int Port
        {
            get { return _Port; }
            set { SetPropertyValue(nameof(Port), ref _Port, value); }
        }

        private Protocols _Protocol;
        public Protocols Protocol
        {
            get { return _Protocol; }
            set { SetPropertyValue(nameof(Protocol), ref _Protocol, value); }
        }

        private string _ScaleName;
        public string ScaleName
        {
            get { return _ScaleName; }
            set { SetPropertyValue(nameof(ScaleName), ref _ScaleName, value); }
        }

        private bool _ShowReboot;
        public bool ShowReboot
        {
            get { return _ShowReboot; }
            set { SetPropertyValue(nameof(ShowReboot), ref _ShowReboot, value); }
        }

        private bool _ShowZero;
        public bool ShowZero
        {
            get { return _ShowZero; }
            set { SetPropertyValue(nameof(ShowZero), ref _ShowZero, value); }
        }

        private StringFormatType _StringFormat;
        public StringFormatType StringFormat
        {
            get { return _StringFormat; }
            set { SetPropertyValue(nameof(StringFormat), ref _StringFormat, value); }
        }

        private double _Tare;
        public double Tare
        {
            get { return _Tare; }
            set { SetPropertyValue(nameof(Tare), ref _Tare, value); }
        }

        private System.DateTime _TareDate;
        public System.DateTime TareDate
        {
            get { return _TareDate; }
            set { SetPropertyValue(nameof(TareDate), ref _TareDate, value); }
        }

        /// <summary>
        /// The property is marked NonPersistent, so this weight text lives only in memory and is
        /// not saved with the scale row, though setting it still raises a change notification.
        /// </summary>
        private string _Weight;
        [NonPersistent]
        public string Weight
        {
            get { return _Weight; }
            set { SetPropertyValue(nameof(Weight), ref _Weight, value); }
        }
    }

    /// <summary>
    /// A single reading taken from one scale. Its Weight is a number with separate Units, unlike
    /// the text Weight on ScaleDefinition.
    /// </summary>
    [Persistent("ScaleReading")]
    public class Ticket : RelayObject
    {
        public Ticket(Session session) :
            base(session)
        { }

        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }

        /// <summary>
        /// The date and the time of a reading are held as two separate DateTime values.
        /// </summary>
        private System.DateTime _Date;
        public System.DateTime Date
        {
            get { return _Date; }
            set { SetPropertyValue(nameof(Date), ref _Date, value); }
        }

        private string _Description;
        public string Description
        {
            get { return _Description; }
            set { SetPropertyValue(nameof(Description), ref _Description, value); }
        }

        private string _Name;
        public string Name
        {
            get { return _Name; }
            set { SetPropertyValue(nameof(Name), ref _Name, value); }
        }

        private ScaleDefinition _Scale;
        public ScaleDefinition Scale
        {
            get { return _Scale; }
            set
            {
                // The reference is stored first and the copy follows, and the copy runs even when
                // the same scale is assigned again.
                SetPropertyValue(nameof(Scale), ref _Scale, value);
                // The copy is skipped while XPO loads or saves the object, so a stored Name and
                // Description read back unchanged instead of being overwritten from the scale. For
                // example, assigning a scale named "Truck" in code sets Name to "Truck", while
                // loading a ticket with a different stored Name keeps that name. Assigning null
                // keeps the previous Name and Description.
                if (!IsLoading && !IsSaving && value != null)
                {
                    Description = value.Description;
                    Name = value.Name;
                }
            }
        }

        private System.DateTime _Time;
        public System.DateTime Time
        {
            get { return _Time; }
            set { SetPropertyValue(nameof(Time), ref _Time, value); }
        }

        private string _Units;
        public string Units
        {
            get { return _Units; }
            set { SetPropertyValue(nameof(Units), ref _Units, value); }
        }

        private double _Weight;
        public double Weight
        {
            get { return _Weight; }
            set { SetPropertyValue(nameof(Weight), ref _Weight, value); }
        }
    }
}
