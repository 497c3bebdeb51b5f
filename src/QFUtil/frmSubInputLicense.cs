/*
 * Collects a license code on one step of the QFUtilMain page flow. When the page is shown, it sets
 * the main title and enables the main buttons. It also shows a prompt that names the main Next
 * button. On load it fills the text box with a sample pattern. Before the flow leaves the page,
 * OnBeforeChanging cancels the change unless the entered text has the sample's length. Otherwise
 * it stores the text in QFUtilMain.Instance.AquestalkLicenseCode, which the firmware update page
 * later reads.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace QFUtil
{
    public class frmSubInputLicense : Form
    {
        /// <summary>
        /// Its length of 19 characters is the only format rule OnBeforeChanging applies; the
        /// letters and dash positions are not checked.
        /// </summary>
        private const string SAMPLE_LICENSE_CODE = "XXXX-XXXX-XXXX-XXXX";
        private System.ComponentModel.IContainer components = null;
        private Label lblMessage;
        private TextBox txtLicenseCode;
        private Label lblTitleLicenseCode;

        public frmSubInputLicense()
        {
            this.InitializeComponent();
            this.VisibleChanged += this.SubVisibleChanged;
        }

        private void frmSubInputLicense_Load(object sender, EventArgs e)
        {
            Utility.Output.WriteLine(nameof(frmSubInputLicense_Load));
            this.lblTitleLicenseCode.Text = "Licence Code:";
            this.txtLicenseCode.Text = SAMPLE_LICENSE_CODE;
        }

        private void SubVisibleChanged(object sender, EventArgs e)
        {
            if (((Control)sender).Visible)
            {
                Utility.Output.WriteLine($"{nameof(SubVisibleChanged)}() frmSubInputLicense.{nameof(Visible)}={{0}}", Visible);
                QFUtilMain.Instance.UpdateMainTitleMessage("ファームウェアアップデート");
                QFUtilMain.Instance.UpdateMainButtonEnabled(true, true);
                var message = new System.Text.StringBuilder();
                message.AppendLine("Aquestalkのライセンスコードを入力して");
                message.AppendLine($"[{QFUtilMain.Instance.NextButton}]ボタンを押してください");
                this.lblMessage.Text = message.ToString();
            }
        }

        public void OnBeforeChanging(object sender, BeforeChangingEventArgs e)
        {
            // Unless this page is the current one, the handler leaves e untouched, so it never
            // cancels a change made from another page.
            if (QFUtilMain.Instance.Current != this)
            {
                return;
            }
            // The TextBox must be read on the UI thread, so a call from another thread is run
            // again there through Invoke. Invoke waits, so the Cancel flag set on e is visible to
            // the caller once it returns.
            if (this.InvokeRequired)
            {
                this.Invoke((EventHandler<BeforeChangingEventArgs>)OnBeforeChanging, sender, e);
                return;
            }
            var license_code = this.txtLicenseCode.Text;
            if (string.IsNullOrEmpty(license_code))
            {
                e.Cancel = true;
                return;
            }
            // For example, "ABCD-EFGH-IJKL-MNOP" (19 characters) passes and is stored, while
            // "ABCD-EFGH" (9 characters) cancels the change.
            if (license_code.Length != SAMPLE_LICENSE_CODE.Length)
            {
                e.Cancel = true;
                return;
            }
            QFUtilMain.Instance.AquestalkLicenseCode = license_code;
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
            this.txtLicenseCode = new TextBox();
            this.lblTitleLicenseCode = new Label();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            this.lblMessage.BackColor = Color.Transparent;
            this.lblMessage.Location = new Point(92, 8);
            this.lblMessage.Margin = new Padding(7, 0, 7, 0);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(420, 120);
            this.lblMessage.TabIndex = 0;
            this.lblMessage.Text = "frmSubInputLicense";
            this.lblMessage.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // txtLicenseCode
            // 
            this.txtLicenseCode.Location = new Point(254, 131);
            this.txtLicenseCode.Name = "txtLicenseCode";
            this.txtLicenseCode.Size = new Size(258, 39);
            this.txtLicenseCode.TabIndex = 1;
            // 
            // lblTitleLicenseCode
            // 
            this.lblTitleLicenseCode.Location = new Point(44, 131);
            this.lblTitleLicenseCode.Name = "lblTitleLicenseCode";
            this.lblTitleLicenseCode.Size = new Size(204, 39);
            this.lblTitleLicenseCode.TabIndex = 2;
            this.lblTitleLicenseCode.Text = "lblTitleLicenseCode";
            this.lblTitleLicenseCode.TextAlign = ContentAlignment.MiddleRight;
            // 
            // frmSubInputLicense
            // 
            this.AutoScaleDimensions = new SizeF(13F, 31F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Control;
            this.ClientSize = new Size(605, 366);
            this.Controls.Add(this.lblTitleLicenseCode);
            this.Controls.Add(this.txtLicenseCode);
            this.Controls.Add(this.lblMessage);
            this.Font = new Font("メイリオ", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.Margin = new Padding(7, 8, 7, 8);
            this.Name = "frmSubInputLicense";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "frmSubInputLicense";
            this.Load += new EventHandler(this.frmSubInputLicense_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}
