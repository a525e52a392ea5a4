using System;
using System.Windows.Forms;

namespace ScaleServerService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            EventLogger.StartLog();
            ScaleManager.Instance.Start();
            // Blocks until the main form closes. Only then are the scales stopped.
            Application.Run(new Form1());
            ScaleManager.Instance.Stop();
        }
    }
}
