/*
 * Checks that Bluetooth init fails without a devices file, and that a scan lists every device but
 * opens Downloader windows for only the first two BOOT devices.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZenriMex.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void WithoutRadioInitFails()
        {
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", null);
            Assert.False(new BluetoothManager().Init());
        }

        [Fact]
        public void ScanListsDevicesAndOpensAtMostTwoBootModeWindows()
        {
            // One phone and three BOOT-named devices, so the limit of two windows is reached.
            Ui.DevicesInRange("00AABBCCDDEE,Phone,", "001583000001,DalneLor550 BOOT,", "001583000002,DalneLor550 BOOT,", "001583000003,DalneLor550 BOOT,");
            var form = Program.mForm = new MainForm();
            form.Show();
            try
            {
                Ui.PumpUntil(() => form.Bt.DeviceList != null && form.Bt.DeviceList.Count == 4, 10);
                // The last 12 title characters are the device address.
                var windows = Application.OpenForms.OfType<Downloader>().Select(d => d.Text.Substring(d.Text.Length - 12));
                Assert.Equal(new[] { "001583000001", "001583000002" }, windows);
                Assert.Equal(2, form.Bt.RunList.Count);
            }
            finally
            {
                // Forms are shared by the whole process, so closing them all keeps them from
                // reaching later tests.
                foreach (var window in Application.OpenForms.OfType<Form>().ToList())
                    window.Close();
            }
        }
    }
}
