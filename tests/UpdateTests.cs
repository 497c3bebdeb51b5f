/*
 * Runs the update page end to end against a python script that plays the board on a port file in
 * the working directory. It also tests the port searcher, the serial send helpers and the process
 * killer directly. The tests read the port's .log, .settings and .flash files to see what the
 * program sent and wrote. The test class links the tool and firmware folders beside the host's
 * executable for the whole class, and Dispose removes only the links it made.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ESP32;
using SerialUtility;
using Xunit;

namespace QFUtil.Tests
{
    /// <summary>
    /// The board stand-in on a port in the working directory, printing startup once started (by
    /// default the firmware's line); one that does not answer is a bare pseudo-terminal.
    /// </summary>
    sealed class Board : System.IDisposable
    {
        /// <summary>
        /// The one-liner opens a pseudo-terminal, links its slave end to the given port name and
        /// sleeps, so the port exists but nothing ever answers on it.
        /// </summary>
        private const string SILENT = "-c \"import os, pty, sys, time; m, s = pty.openpty(); os.symlink(os.ttyname(s), sys.argv[1]); time.sleep(600)\"";
        private readonly Process _process;
        public string Port { get; }
        public string[] Log => File.ReadAllLines(Port + ".log");

        public Board(string port, bool answers = true, string startup = null)
        {
            Port = port;
            // Files left by an earlier run are deleted first, so a leftover port link cannot end
            // the wait below early, and old log or flash contents cannot pass the assertions.
            foreach (string file in new[] { port, port + ".log", port + ".settings", port + ".flash" })
            {
                File.Delete(file);
            }
            // When startup is given, it goes quoted as a second argument; the silent script reads
            // only argv[1] and ignores it.
            _process = Process.Start(new ProcessStartInfo("python3", (answers ? "board.py" : SILENT) + " " + port + (startup == null ? "" : $" \"{startup}\"")) { UseShellExecute = false });
            Wizard.Until(() => File.Exists(port), 10);
        }

        public void Dispose()
        {
            // Killing the process ends the board; a link that is left behind is deleted by the
            // next Board made on that name.
            _process.Kill();
            _process.WaitForExit(10000);
            _process.Dispose();
        }
    }

    public class UpdateTests : System.IDisposable
    {
        /// <summary>
        /// The program looks for esptool and the firmware beside its executable, which is the test
        /// host's here: links there point at the copies the build puts beside the tests.
        /// </summary>
        private readonly List<string> _links = new List<string>();

        public UpdateTests()
        {
            // A link is made only where no directory exists yet, and only those links are
            // recorded, so Dispose never removes a real folder.
            foreach (string dir in new[] { "esp32", "bin_file" })
            {
                string link = Path.Combine(Application.StartupPath, dir);
                if (!Directory.Exists(link))
                {
                    Process.Start("ln", $"-s \"{Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, dir)}\" \"{link}\"").WaitForExit(10000);
                    _links.Add(link);
                }
            }
        }

        public void Dispose()
        {
            _links.ForEach(link => Process.Start("rm", $"\"{link}\"").WaitForExit(10000));
        }

        /// <summary>
        /// Each firmware part, with the offset at which it must appear in the board's flash image.
        /// </summary>
        private static readonly (int Offset, string File)[] Flashed =
        {
            (0xe000, "esp32/hardware/esp32/2.0.0/tools/partitions/boot_app0.bin"),
            (0x1000, "bin_file/Qum32FirmB_R3J.ino.bootloader.bin"),
            (0x10000, "bin_file/Qum32FirmB_R3J.ino.bin"),
            (0x8000, "bin_file/Qum32FirmB_R3J.ino.partitions.bin"),
        };

        /// <summary>
        /// Start, licence and port pages with the board's port listed; back once the update page
        /// has enabled Next again.
        /// </summary>
        private static void RunUpdate(Wizard wizard, string code)
        {
            wizard.Next();
            // The code is typed on the UI thread before Next, so the licence page takes this value
            // when it is left.
            wizard.On(() => wizard.Find("txtLicenseCode").Text = code);
            wizard.Next();
            wizard.Next();
            Assert.Equal("frmSubUpdate", wizard.Page);
            // Next comes back when the update has finished, whether it succeeded or failed, so
            // this is how the helper waits for the end, for up to 60 seconds.
            Wizard.Until(() => wizard.NextEnabled, 60);
        }

        [Fact]
        public void UpdatePage_FlashesTheFirmware_AndSendsTheLicenceCodeToTheBoard()
        {
            Wizard.Devices(Wizard.UsbSerial("COM4"));
            using (var board = new Board("COM4"))
            using (var wizard = new Wizard())
            {
                RunUpdate(wizard, "ABCD-EFGH-IJKL-MNOP");

                Assert.Equal("ファームウェアの更新が終わりました", wizard.Title);
                Assert.Equal(Color.Blue, wizard.On(() => wizard.Find("lblTitle").BackColor));
                // These two lines, in this order, must make up the board's whole log, and the
                // first carries the code typed in RunUpdate.
                Assert.Equal(new[] { "#912,32,ABCD-EFGH-IJKL-MNOP", "#997" }, board.Log);
                Assert.Equal("32=ABCD-EFGH-IJKL-MNOP", File.ReadAllText("COM4.settings").Trim());
                byte[] image = File.ReadAllBytes("COM4.flash");
                string console = wizard.On(() => wizard.Find("txtConsole").Text);
                foreach (var (offset, file) in Flashed)
                {
                    byte[] data = File.ReadAllBytes(Path.Combine(Application.StartupPath, file));
                    // Skip and Take cut the image at the part's offset, for example 0x10000 bytes
                    // in for the application file, so a part written at the wrong place or cut
                    // short fails here.
                    Assert.Equal(data, image.Skip(offset).Take(data.Length));
                    Assert.Contains(Path.GetFileName(file), console);
                }
            }
        }

        [Fact]
        public void UpdatePage_WhenTheBoardNeverStarts_GivesUpOnTheLicenceStep_AndStaysResponsive()
        {
            Wizard.Devices(Wizard.UsbSerial("COM4"));
            // The board prints a different startup line, and the test expects the licence step to
            // give up and log an exception to the console.
            using (new Board("COM4", startup: "R321J boot failed"))
            using (var wizard = new Wizard())
            {
                RunUpdate(wizard, "ABCD-EFGH-IJKL-MNOP");

                Assert.Equal("ファームウェアの更新に失敗しました", wizard.Title);
                Assert.Contains("[EXCEPTION] UpdateAquestalkLicenseCode", wizard.On(() => wizard.Find("txtConsole").Text));
            }
        }

        [Fact]
        public void UpdatePage_WithAFirmwareFileMissing_FailsWithoutRunningTheTool()
        {
            // Flashed[3] is the partitions file; it is moved aside here, and the finally block
            // puts it back even when the test fails.
            string bin = Path.Combine(Application.StartupPath, Flashed[3].File);
            File.Move(bin, bin + ".away");
            Wizard.Devices(Wizard.UsbSerial("COM4"));
            try
            {
                using (new Board("COM4"))
                using (var wizard = new Wizard())
                {
                    RunUpdate(wizard, "ABCD-EFGH-IJKL-MNOP");

                    Assert.Equal("ファームウェアの更新に失敗しました", wizard.Title);
                    Assert.Equal(Color.Red, wizard.On(() => wizard.Find("lblTitle").BackColor));
                    // No .flash file shows that nothing was written to the board.
                    Assert.False(File.Exists("COM4.flash"));
                }
            }
            finally
            {
                File.Move(bin + ".away", bin);
            }
        }

        /// <summary>
        /// Recognises the board by its reply. Mono's SerialPort raises no DataReceived, so the
        /// reply is read here and signalled as DataReceived would.
        /// </summary>
        private class BoardProbe : SerialObject
        {
            public List<string> Tried { get; } = new List<string>();

            public BoardProbe() : base(115200) { }

            public override void DataReceived(object sender, SerialDataReceivedEventArgs e) { }

            public override bool StartCommunicate(SafeSerialPort com)
            {
                Tried.Add(com.PortName);
                // Stale input is dropped, so the reader below waits only for the reply to this
                // probe.
                com.DiscardInBuffer();
                Task.Run(() =>
                {
                    try
                    {
                        // A complete line sets RespWait; on a read timeout the task just ends, and
                        // the wait is left to run out.
                        com.ReadLine();
                        RespWait?.Set();
                    }
                    catch (System.TimeoutException) { }
                });
                return SendAndWait(com, "#000\r", 2000);
            }
        }

        [Fact]
        public void ComSearcher_SearchMode_StopsAtThePortThatAnswers()
        {
            // COM11 comes first but is silent, COM4 answers, and COM12 after it must never be
            // tried.
            Wizard.Devices(Wizard.UsbSerial("COM11"), Wizard.UsbSerial("COM4"), Wizard.UsbSerial("COM12"));
            using (new Board("COM11", answers: false))
            using (var board = new Board("COM4"))
            {
                var probe = new BoardProbe();
                var ended = new ManualResetEventSlim();
                var searcher = new ComSearcher { Mode = ComSearcher.SearchMode.Search, SerialObject = probe };
                searcher.OnEndSearching = ended.Set;

                searcher.Start();

                Assert.True(ended.Wait(30000));
                Assert.True(searcher.Found);
                // The search stops at the first port that answers: COM12 is absent from Tried, and
                // the board logged only the probe.
                Assert.Equal(new[] { "COM11", "COM4" }, probe.Tried);
                Assert.Equal(new[] { "#000" }, board.Log);
            }
        }

        [Fact]
        public void SerialObject_SendAndWait_SendsNothingOnAStopRequestOrAClosedPort_AndFailsWhenTheWriteFails()
        {
            var probe = new BoardProbe();
            // This port is never opened, so both sends must fail, and with StopRequest set the
            // call must fail as well.
            using (var closed = new SafeSerialPort("COM13", 115200, Parity.None, 8, StopBits.One))
            {
                Assert.False(probe.Send(closed, "#000\r"));
                Assert.False(probe.SendAndWait(closed, "#000\r", 100));
                probe.StopRequest = true;
                Assert.False(probe.SendAndWait(closed, "#000\r", 100));
            }

            // The board is not in a using block because it is disposed by hand below, which hangs
            // up the line while the port is still open.
            var board = new Board("COM13", answers: false);
            using (var port = new SafeSerialPort("COM13", 115200, Parity.None, 8, StopBits.One))
            {
                port.Open();
                board.Dispose(); // unplugged: the line hangs up
                Assert.False(probe.Send(port, "#000\r"));
            }
        }

        [Fact]
        public void KillProcess_EndsTheProcessesOfThatName()
        {
            // The process id makes the name unique to this run, and a copy of sleep under that
            // name gives KillProcess a process to find by name.
            string name = "qfkill" + Process.GetCurrentProcess().Id;
            string path = Path.Combine(Path.GetTempPath(), name);
            Process.Start("cp", "/bin/sleep " + path).WaitForExit(10000);
            using (var process = Process.Start(path, "60"))
            {
                Assert.True(SketchWriter.KillProcess(name));
                Assert.True(process.WaitForExit(5000));
            }
            File.Delete(path);
        }
    }
}
