/*
 * Hosts the wizard pages. On load it subscribes to QFUtilMain's title and button events, hands
 * QFUtilMain the form and the Next button's caption, then lets it fill the page panel. Next clicks
 * go to QFUtilMain, and Exit only closes the form. The handlers are removed on close, so a later
 * window made in the same process is not driven through a closed one's handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Utility;

namespace QFUtil
{
    /// <summary>
    /// Main window: a title label, the panel that hosts the wizard pages, and the Next and Exit
    /// buttons. The pages steer the title and buttons through QFUtilMain's events.
    /// </summary>
    public class frmMain : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lblTitle;
        private Panel pnlMain;
        private Button btnNext;
        private Button btnExit;

        public frmMain()
        {
            this.InitializeComponent();
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            Output.WriteLine("frmMain_Load");
            // Subscribing comes before Initialize and InitFormInControl, because the start page
            // sets the title while it is being shown and that change would otherwise be missed.
            QFUtilMain.Instance.SetMainTitleMessage += this.OnSetMainTitleMessage;
            QFUtilMain.Instance.SetMainButtonEnable += this.OnSetMainButtonEnable;

            QFUtilMain.Instance.Initialize(this);
            QFUtilMain.Instance.NextButton = this.btnNext.Text;
            // Registers the pages and shows the start page.
            QFUtilMain.Instance.InitFormInControl(this.pnlMain);
        }

        private void frmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            QFUtilMain.Instance.SetMainTitleMessage -= this.OnSetMainTitleMessage;
            QFUtilMain.Instance.SetMainButtonEnable -= this.OnSetMainButtonEnable;
        }

        private void OnSetMainTitleMessage(object sender, SetMainTitleMessageEventArgs e)
        {
            this.lblTitle.Text = e.Title;
            this.lblTitle.ForeColor = e.Foreground;
            this.lblTitle.BackColor = e.Background;
        }

        private void OnSetMainButtonEnable(object sender, SetMainButtonEnableEventArgs e)
        {
            this.btnNext.Enabled = e.NextEnabled;
            this.btnExit.Enabled = e.ExitEnabled;
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            QFUtilMain.Instance.ClickNext();
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            // Nothing else happens on Exit; the tests expect the program's Main to return once
            // this form has closed.
            this.Close();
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
            this.lblTitle = new Label();
            this.pnlMain = new Panel();
            this.btnNext = new Button();
            this.btnExit = new Button();
            this.SuspendLayout();
            // 
            // lblTitle
            // 
            this.lblTitle.Location = new Point(12, 9);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(605, 48);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "lblTitle";
            this.lblTitle.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // pnlMain
            // 
            this.pnlMain.Location = new Point(12, 60);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new Size(605, 366);
            this.pnlMain.TabIndex = 1;
            // 
            // btnNext
            // 
            this.btnNext.Location = new Point(337, 436);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new Size(136, 48);
            this.btnNext.TabIndex = 2;
            this.btnNext.Text = "次へ";
            this.btnNext.Click += new EventHandler(this.btnNext_Click);
            // 
            // btnExit
            // 
            this.btnExit.Location = new Point(481, 436);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new Size(136, 48);
            this.btnExit.TabIndex = 3;
            this.btnExit.Text = "終了";
            this.btnExit.Click += new EventHandler(this.btnExit_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new SizeF(13F, 31F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(629, 496);
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.pnlMain);
            this.Controls.Add(this.lblTitle);
            this.Font = new Font("メイリオ", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Margin = new Padding(7, 8, 7, 8);
            this.Name = "frmMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "QFUtil";
            this.Load += new EventHandler(this.frmMain_Load);
            this.FormClosed += new FormClosedEventHandler(this.frmMain_FormClosed);
            this.ResumeLayout(false);
        }
    }
}
