/*
 * Defines two XPO business objects: Activation, a stored record holding a license string, a trial
 * flag, an activation time and a machine identity, and RelayObject, an in-memory object keyed by a
 * Guid. ScaleManager.Refresh looks up the Activation whose MachineName equals the current machine
 * name and checks its License before it configures any scale.
 */
using System;
using DevExpress.Xpo;

namespace ScaleServerService.Data
{
    /// <summary>
    /// Stored activation record. Each setter goes through SetPropertyValue, so XPO tracks the
    /// change and saves it with the session.
    /// </summary>
    public class Activation : XPObject
    {
        public Activation(DevExpress.Xpo.Session session) : 
            base(session) 
        {
     
        }
        
        /// <summary>
        /// XPO calls this only for newly created objects, not for ones loaded from the database, so
        /// Activated records the local creation time.
        /// </summary>
        public override void AfterConstruction() {
            base.AfterConstruction();
            this.Activated = DateTime.Now;

            // Machine name and machine id are filled in here only when a debugger is attached;
            // otherwise they stay null until they are set elsewhere.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                this.MachineName = Environment.MachineName;
            
                Licensing.TMachineModifier modifier = new Licensing.TMachineModifier();
                modifier.CreateMachineModifier();
                this.MachineId = modifier.ToString();
            }
        }

        private DateTime _Activated;
        public DateTime Activated {
            get {
                return _Activated;
            }
            set {
                base.SetPropertyValue("Activated", ref _Activated, value);
            }
        }

        private bool _IsTrial;
        public bool IsTrial {
            get {
                return _IsTrial;
            }
            set {
                base.SetPropertyValue("IsTrial", ref _IsTrial, value);
            }
        }

        private string _License;
        /// <summary>
        /// Size(-1) maps the column to unlimited-length text, so long license strings fit.
        /// </summary>
        [Size(-1)]
        public string License {
            get {
                return _License;
            }
            set {
                base.SetPropertyValue("License", ref _License, value);
            }
        }

        private string _MachineId;
        [Size(-1)]
        public string MachineId
        {
            get { return _MachineId; }
            set { SetPropertyValue("MachineId", ref _MachineId, value); }
        }

        private string _MachineName;
        public string MachineName {
            get {
                return _MachineName;
            }
            set {
                base.SetPropertyValue("MachineName", ref _MachineName, value);
            }
        }
       
    }

    /// <summary>
    /// NonPersistent keeps XPO from creating a table for this class; instances live only in memory.
    /// </summary>
    [NonPersistent]
    public class RelayObject : XPCustomObject
    {
        public RelayObject(DevExpress.Xpo.Session session)
            : base(session)
        {

        }

        public override void AfterConstruction() {
            base.AfterConstruction();
            this.IsActive = true;
            this.Oid = Guid.NewGuid();
        }

        bool _IsActive;
        public bool IsActive
        {
            get
            {
                return _IsActive;
            }
            set
            {
                SetPropertyValue("IsActive", ref _IsActive, value);
            }
        }

        Guid _Oid;
        /// <summary>
        /// With AutoGenerate=false XPO does not assign this key, which is why AfterConstruction
        /// sets a fresh Guid itself.
        /// </summary>
        [Key(AutoGenerate=false)]
        public Guid Oid
        {
            get
            {
                return _Oid;
            }
            set
            {
                SetPropertyValue("Oid",ref _Oid,value);
            }
        }
    }
}
