using System;
using System.Windows.Forms;

namespace ZenriMex
{
    static class Program
    {
        /// <summary>
        /// The main window, which BluetoothManager and Downloader reach for the shared manager and
        /// the UI thread.
        /// </summary>
        public static MainForm mForm;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            mForm = new MainForm();
            Application.Run(mForm);
        }
    }
}
