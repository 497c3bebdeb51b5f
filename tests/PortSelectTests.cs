/*
 * Drives the port page against device lists written to the file the WMI reader uses, and exercises
 * the serial port detector directly. Each test writes the list first and then opens a Wizard. Its
 * Next waits until the button is enabled before clicking, and the shown page is identified by its
 * Name. The detector test makes a symlink appear and vanish under /dev between Update calls.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SerialUtility;
using Xunit;

namespace QFUtil.Tests
{
    public class PortSelectTests
    {
        /// <summary>
        /// The items are read on the UI thread, which owns the combo box, and are turned into
        /// strings so they compare with plain expected arrays.
        /// </summary>
        private static string[] Listed(Wizard wizard, ComboBox list) =>
            wizard.On(() => list.Items.Cast<object>().Select(item => item.ToString()).ToArray());

        [Fact]
        public void PortPage_ListsMatchingDevices_AndKeepsTheChosenPort()
        {
            // Of these four entries, the test expects only COM5's and COM6's to be listed, in that
            // order.
            Wizard.Devices(
                "Arduino Uno (COM5)\tArduino Uno (COM5)\tUSB\\VID_2341&PID_0043\\1",
                "Communications Port (COM1)\tCommunications Port (COM1)\tACPI\\PNP0501\\1",
                "Arduino Leonardo bootloader (COM9)\tArduino Leonardo bootloader (COM9)\tUSB\\VID_2341&PID_0036\\1",
                Wizard.UsbSerial("COM6"));
            using (var wizard = new Wizard())
            {
                wizard.Next();
                wizard.Next();
                Assert.Equal("ポートを選択してください", wizard.Title);
                // Next is enabled only after the port search has ended, so the list is read after
                // that.
                Wizard.Until(() => wizard.NextEnabled, 20);
                var list = (ComboBox)wizard.Find("cmbPortList");
                Assert.Equal(new[] { "Arduino Uno (COM5)", "USB Serial Device (COM6)" }, Listed(wizard, list));
                // The last of the two listed ports, at index 1, starts selected.
                Assert.Equal(1, wizard.On(() => list.SelectedIndex));

                // With nothing selected, Next must stay on the port page and leave COMPort empty.
                wizard.On(() => list.SelectedIndex = -1);
                wizard.Next();
                Assert.Equal("frmSubPortSelect", wizard.Page);
                Assert.Equal(string.Empty, QFUtilMain.Instance.COMPort);

                wizard.On(() => list.SelectedIndex = 1);
                wizard.Next();
                Assert.Equal("frmSubUpdate", wizard.Page);
                Assert.Equal("COM6", QFUtilMain.Instance.COMPort);
                // No board on COM6: Next comes back once the update has failed.
                wizard.Next();
                Assert.Equal("frmSubStart", wizard.Page);
            }
        }

        [Fact]
        public void PortPage_WithNoMatchingDevice_RetriesThenHoldsNext()
        {
            // The only device here is one the page does not list, so the search finds nothing.
            Wizard.Devices("Communications Port (COM1)\tCommunications Port (COM1)\tACPI\\PNP0501\\1");
            using (var wizard = new Wizard())
            {
                wizard.Next();
                wizard.Next();
                Assert.False(wizard.NextEnabled);
                // Next waits until the page enables the button again after its retry, and clicking
                // must then leave the wizard on the same page with an empty list.
                wizard.Next();
                Assert.Equal("frmSubPortSelect", wizard.Page);
                Assert.Empty(Listed(wizard, (ComboBox)wizard.Find("cmbPortList")));
            }
        }

        [Fact]
        public void GetComDeviceList_KeysDevicesByPort_AndPrintsThemOnlyWithDebugOut()
        {
            Wizard.Devices(Wizard.UsbSerial("COM6"), "Bluetooth Adapter\tBluetooth Adapter\tBTH\\1");
            var detector = new SerialPortDetector();
            Dictionary<string, System.Management.ManagementObject> devices = null;

            // Without DebugOut nothing may be printed, and only the entry whose caption names a
            // COM port is kept, keyed by that port.
            Assert.Equal(string.Empty, Wizard.Printed(() => devices = detector.GetComDeviceList()));
            Assert.Equal(new[] { "COM6" }, devices.Keys);

            detector.DebugOut = true;
            Assert.Contains("[Caption] = [USB Serial Device (COM6)]", Wizard.Printed(() => detector.GetComDeviceList()));
        }

        [Fact]
        public void SerialPortDetector_RaisesEventsForPortsThatComeAndGo()
        {
            // A path chosen to be unused, so that the detector sees it as a new port.
            const string port = "/dev/ttyUSB9137";
            var added = new List<string>();
            var decreased = new List<string>();
            var detector = new SerialPortDetector();
            detector.OnAddPort += (sender, e) => added.Add(e.PortName);
            detector.OnDecreasedPort += (sender, e) => decreased.Add(e.PortName);
            detector.Start();
            try
            {
                // ln -s makes the path exist as a link to /dev/null, and Update is called directly
                // before checking for the added event.
                Process.Start("ln", "-s /dev/null " + port).WaitForExit(10000);
                detector.Update();
                Assert.Equal(new[] { port }, added);
                Assert.Contains(port, detector.PortList);

                File.Delete(port);
                detector.Update();
                Assert.Equal(new[] { port }, decreased);
                Assert.DoesNotContain(port, detector.PortList);
            }
            finally
            {
                // The detector is stopped and the link removed even when an assertion fails, so no
                // stray device path is left behind for later runs.
                detector.Stop();
                File.Delete(port);
            }
        }
    }
}
