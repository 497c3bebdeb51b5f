/*
 * Flashes firmware to the device on the selected COM port, then writes the license code to it,
 * logging progress to an on-page console. Showing the page lays out the console, disables the
 * first main button and starts UpdateFirmware without awaiting it. UpdateFirmware runs the
 * SketchWriter and waits for the device reset, then calls UpdateAquestalkLicenseCode. That method
 * opens the shared communicator field, waits through WaitStartUp, sends the code and a second
 * command, and waits for the startup line again. The title then turns blue on success or red on
 * failure, and both main buttons are enabled again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading.Tasks;
using ESP32;
namespace QFUtil
{
    public class frmSubUpdate : Form
    {
        /// <summary>
        /// Holds the running UpdateFirmware task. Nothing here awaits it, so the outcome reaches
        /// the user only through the title and the console.
        /// </summary>
        Task task;
        /// <summary>
        /// Created on the first update and reused on later ones. Its WriteResult decides half of
        /// the final status.
        /// </summary>
        SketchWriter _sketch_writer = null;
        /// <summary>
        /// Text the device sends once its restart is complete; WaitStartUp polls for it in what
        /// has been received.
        /// </summary>
        private const string STARTUP_END_STRING = "R321J main loop start";
        /// <summary>
        /// Assigned in UpdateAquestalkLicenseCode before WaitStartUp reads it, and disposed in that
        /// method's finally block.
        /// </summary>
        Utility.SerialCommunicator communicator;
        private System.ComponentModel.IContainer components = null;
        private Label lblMessage;
        private TextBox txtConsole;

        public frmSubUpdate()
        {
            this.InitializeComponent();
            this.VisibleChanged += this.SubVisibleChanged;
        }

        private void frmSubUpdate_Load(object sender, EventArgs e)
        {
            Utility.Output.WriteLine(nameof(frmSubUpdate_Load));
        }

        private void SubVisibleChanged(object sender, EventArgs e)
        {
            if (((Control)sender).Visible)
            {
                Utility.Output.WriteLine($"{nameof(SubVisibleChanged)}() frmSubUpdate.{nameof(Visible)}={{0}}", Visible);
                QFUtilMain.Instance.UpdateMainTitleMessage("ファームウェアの更新をしています");
                QFUtilMain.Instance.UpdateMainButtonEnabled(true, true);

                this.lblMessage.Visible = false;
                this.txtConsole.Left = 8;
                this.txtConsole.Top = 8;
                // Fills the client area with an 8 px margin on each side. For the 605x366 client
                // size this gives a 589x350 console.
                this.txtConsole.Width = this.ClientSize.Width - 16;
                this.txtConsole.Height = this.ClientSize.Height - this.txtConsole.Top - 8;

                var port_name = QFUtilMain.Instance.COMPort;

                // The first argument stays false while the update runs, until UpdateFirmware
                // passes true again at its end.
                QFUtilMain.Instance.UpdateMainButtonEnabled(false, true);

                task = this.UpdateFirmware(port_name);
            }
        }

        private void WriteLineConsole(string str)
        {
            this.WriteConsole(str + Environment.NewLine);
        }

        private void WriteConsole(string str)
        {
            // The InvokeRequired check lets SketchWriter and the async steps call this from any
            // thread, while the text is still appended on the UI thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new SketchWriter.WriteConsoleDelegate(this.WriteConsole), str);
                return;
            }
            var console = txtConsole;
            console.Text += str;
            // Moving the caret to the end and scrolling to it keeps the newest output in view.
            console.SelectionStart = console.Text.Length;
            console.Focus();
            console.ScrollToCaret();
            console.Invalidate();
        }

        private async Task UpdateFirmware(string port_name)
        {
            if (_sketch_writer == null)
            {
                _sketch_writer = new SketchWriter();
                _sketch_writer.RootDir = Application.StartupPath;
            }
            _sketch_writer.WriteConsole = new SketchWriter.WriteConsoleDelegate(WriteConsole);

            var bin_dir = "Qum32FirmB_R3J";

            // Builds <startup folder>\bin_file\Qum32FirmB_R3J, the folder passed to
            // SketchWriter.Write.
            var bin_file_path = Path.Combine(Application.StartupPath, "bin_file");
            bin_file_path = Path.Combine(bin_file_path, bin_dir);

            // The license step runs even when flashing fails; the two results are combined only
            // for the final title.
            await _sketch_writer.Write(port_name, bin_file_path);

            //リセットが実行されるのでまつ
            await Task.Delay(5000);

            //ライセンスコードを更新
            bool license_result = await UpdateAquestalkLicenseCode(QFUtilMain.Instance.AquestalkLicenseCode);

            this.WriteConsole($"{Environment.NewLine}Firmware update process is end...{Environment.NewLine}");
            // Success only when both the flashing and the license step succeeded.
            if (_sketch_writer.WriteResult && license_result)
            {
                QFUtilMain.Instance.UpdateMainTitleMessage("ファームウェアの更新が終わりました", Color.White, Color.Blue);
            }
            else
            {
                QFUtilMain.Instance.UpdateMainTitleMessage("ファームウェアの更新に失敗しました", Color.White, Color.Red);
            }
            QFUtilMain.Instance.UpdateMainButtonEnabled(true, true);
        }

        /// <summary>
        /// Returns false only when no port is open. If nothing has arrived 100 ms after the call,
        /// it returns true at once. Otherwise it polls every 200 ms until what has been received
        /// contains STARTUP_END_STRING, and throws TimeoutException after STARTUP_TIMEOUT.
        /// </summary>
        private async Task<bool> WaitStartUp()
        {
            if (communicator == null)
            {
                return (false);
            }
            await Task.Delay(100);
            const int LOOP_INTERVAL = 200; /* msec. */
            const int STARTUP_TIMEOUT = 10000; /* msec. */
            if (communicator.CheckReceived())
            {
                // The line may arrive split across several received chunks, so they are joined.
                string received = string.Empty;
                int waited = 0;
                // Each pass appends the new chunk before testing. With 200 ms steps the timeout is
                // reached after 50 delays, so a missing line throws after about 10 s plus the
                // initial 100 ms.
                while (!(received += communicator.GetReceived()).Contains(STARTUP_END_STRING))
                {
                    if (waited >= STARTUP_TIMEOUT)
                    {
                        throw new TimeoutException("No startup line from the device.");
                    }
                    await Task.Delay(LOOP_INTERVAL);
                    waited += LOOP_INTERVAL;
                }
                await Task.Delay(LOOP_INTERVAL);
            }
            return (true);
        }

        /// <summary>
        /// ライセンスコードを書き込み
        /// </summary>
        /// <param name="aquestalk_license_code"></param>
        /// <returns>False when the code could not be sent or the device did not start again.</returns>
        private async Task<bool> UpdateAquestalkLicenseCode(string aquestalk_license_code)
        {
            try
            {
                // The throw lands in the catch below, so an empty code skips the device step and
                // fails it without stopping UpdateFirmware.
                if (string.IsNullOrEmpty(aquestalk_license_code))
                {
                    throw new ArgumentNullException(nameof(aquestalk_license_code));
                }
                WriteConsole("Aquestalk Lisence code update start..." + Environment.NewLine);
                WriteConsole($"Aquestalk Lisence code: {aquestalk_license_code}{Environment.NewLine}");
                var port_name = QFUtilMain.Instance.COMPort;
                // A new communicator is created on each call. Because WaitStartUp reads this
                // field, it must be assigned before the first WaitStartUp.
                communicator = new Utility.SerialCommunicator();
                communicator.Connect(port_name);
                // WaitStartUp's bool result is not used here. Only a TimeoutException from it
                // fails this step, through the catch.
                await WaitStartUp();
                await Task.Delay(100);

                string res = string.Empty;
                string cmd = $"#912,32,{aquestalk_license_code}\r"; /* VOICEID_USER_DEF */
                // The code follows a fixed prefix and ends in a carriage return. For
                // "ABCD-EFGH-IJKL-MNOP", the text sent is "#912,32,ABCD-EFGH-IJKL-MNOP\r".
                communicator.SendReceive(cmd, ref res);
                communicator.Send("#997\r");
                // After "#997" is sent, this waits for the startup line to appear again before
                // success is reported.
                await WaitStartUp();

                WriteConsole("Aquestalk Lisence code update end..." + Environment.NewLine);
                return true;
            }
            catch (Exception ex)
            {
                WriteLineConsole(string.Format("[EXCEPTION] {0} {1}", nameof(UpdateAquestalkLicenseCode), ex.Message));
                return false;
            }
            finally
            {
                // Runs on every path. The null-conditional covers an empty-code throw on a first
                // run, when no communicator exists yet.
                communicator?.Dispose();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblMessage = new Label();
            this.txtConsole = new TextBox();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            this.lblMessage.BackColor = SystemColors.Control;
            this.lblMessage.Location = new Point(92, 8);
            this.lblMessage.Margin = new Padding(7, 0, 7, 0);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(420, 59);
            this.lblMessage.TabIndex = 1;
            this.lblMessage.Text = "frmSubUpdate";
            this.lblMessage.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // txtConsole
            // 
            this.txtConsole.BackColor = Color.Black;
            this.txtConsole.Font = new Font("メイリオ", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.txtConsole.ForeColor = Color.Lime;
            this.txtConsole.Location = new Point(92, 82);
            this.txtConsole.Multiline = true;
            this.txtConsole.Name = "txtConsole";
            this.txtConsole.ReadOnly = true;
            this.txtConsole.ScrollBars = ScrollBars.Both;
            this.txtConsole.Size = new Size(420, 233);
            this.txtConsole.TabIndex = 2;
            // 
            // frmSubUpdate
            // 
            this.AutoScaleDimensions = new SizeF(13F, 31F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(605, 366);
            this.Controls.Add(this.txtConsole);
            this.Controls.Add(this.lblMessage);
            this.Font = new Font("メイリオ", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.Margin = new Padding(7, 8, 7, 8);
            this.Name = "frmSubUpdate";
            this.Text = "frmSubUpdate";
            this.Load += new EventHandler(this.frmSubUpdate_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}
