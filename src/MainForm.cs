using System;
using System.Threading;
using System.Windows.Forms;

namespace ZenriMex
{
    /// <summary>
    /// Lists the devices found by each scan and the devices that have a download window. The scan
    /// runs on a background thread started when the window loads.
    /// </summary>
    public partial class MainForm : Form
    {
        public BluetoothManager Bt = new BluetoothManager();

        public MainForm()
        {
            InitializeComponent();
        }

        public bool SimpleMode
        {
            get { return checkBoxSimple.Checked; }
        }

        public string HexPath
        {
            get { return textBoxHex.Text; }
        }

        /// <summary>
        /// The lists are created in BluetoothManager.Init on the scan thread, so they are bound here
        /// rather than in the constructor.
        /// </summary>
        public void GridUpdate()
        {
            gridDevices.DataSource = Bt.DeviceList;
            gridRun.DataSource = Bt.RunList;
            gridDevices.Refresh();
            gridRun.Refresh();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            new Thread(Bt.SearchTask) { IsBackground = true }.Start();
        }
    }
}
