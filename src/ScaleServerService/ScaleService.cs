/*
 * Remote service exposed through the RemObjects SDK channel that ScaleManager opens. It serves
 * display data from the static Scales list that ScaleManager fills. It also forwards zero and
 * reboot commands to the live Scale objects in ScaleManager.Instance, after checking an admin
 * password from local settings. Each read of either shared list here takes a lock on that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RemObjects.SDK.Server;
using System.Diagnostics;

namespace ScaleServerService
{
    [RemObjects.SDK.Server.ClassFactories.StandardClassFactory]
    [Service(Name="ScaleService", InvokerClass=typeof(ScaleService_Invoker),ActivatorClass=typeof(ScaleService_Activator))]
    public class ScaleService : RemObjects.SDK.Server.Service, IScaleService, RemObjects.SDK.IROService
    {
        public ScaleService()
            : this(null, null)
        {
            
        }

        private System.ComponentModel.Container components = null;

        public ScaleService(RemObjects.SDK.Server.ISessionManager sessionManager, RemObjects.SDK.Server.IEventSinkManager eventManager)
            : base(sessionManager, eventManager)
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shared by all service instances. ScaleManager adds, reorders and removes entries under a
        /// lock on this list.
        /// </summary>
        static public List<ScaleData> Scales
        {
            get
            {
                return _Scales;
            }
        }
      
        static List<ScaleData> _Scales = new List<ScaleData>();

        #region Scale Service

        /// <summary>
        /// Returns a copy as an array, so callers neither hold the lock nor see later changes to
        /// the list.
        /// </summary>
        public virtual ScaleData[] GetScales()
        {
            lock (Scales)
            {
                return Scales.ToArray();
            }
        }

        public virtual ScaleData GetScale(Guid Scale)
        {
            try
            {
                if (Scales != null)
                {
                    lock (Scales)
                    {
                        foreach (ScaleData s in Scales)
                        {
                            if (s.Oid == Scale)
                                return s;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }

            // An unknown id yields a placeholder entry rather than null.
            ScaleData sd = new ScaleData();
            sd.Name = "A";
            sd.Weight = "00 lb";

            return sd;
        }

        /// <summary>
        /// Returns true only when the password matches and a live scale with the id exists; any
        /// exception also yields false.
        /// </summary>
        public virtual bool ZeroScale(Guid Scale, string Password)
        {
            try
            {
                if (IsPasswordValid(Password))
                {
                    Scale scale = FindScale(Scale);
                    if (scale != null)
                    {
                        scale.Zero();
                        return true;
                    }
                    else
                        return false;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Same checks and results as ZeroScale, but calls Reboot on the scale.
        /// </summary>
        public virtual bool Reboot(Guid Scale,string Password)
        {
            try
            {
                if (IsPasswordValid(Password))
                {
                    Scale scale = FindScale(Scale);
                    if (scale != null)
                    {
                        scale.Reboot();
                        return true;
                    }
                    else
                        return false;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                return false;
            }
        }

        public void Refresh()
        {
            ScaleManager.Instance.Refresh();
        }

        /// <summary>
        /// Compares against the Admin Password setting, falling back to a built-in default when the
        /// setting is absent.
        /// </summary>
        private bool IsPasswordValid(string Password)
        {
            return Password == LocalSettings.ReadString("Admin", "Password", "2424");
        }

        /// <summary>
        /// Looks up the live Scale under the manager's list lock and returns null when none
        /// matches.
        /// </summary>
        private Scale FindScale(Guid ScaleID)
        {
            lock (ScaleManager.Instance.Scales)
            {
                foreach (Scale scale in ScaleManager.Instance.Scales)
                {
                    if (scale.ScaleID == ScaleID)
                        return scale;
                }
            }

            return null;
        }

        #endregion
    }
}
