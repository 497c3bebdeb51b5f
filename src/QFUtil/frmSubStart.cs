/*
 * First wizard page. Each time it is shown it sets the title, enables the next and exit buttons,
 * and tells the user to connect the device by USB and press the button whose caption comes from
 * QFUtilMain.NextButton.
 */
using System;
using System.Windows.Forms;
using System.Text;

using Utility;

namespace QFUtil
{
    /// <summary>
    /// $[SubForm]
    /// </summary>
    public partial class frmSubStart : Form
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public frmSubStart()
        {
            InitializeComponent();
            this.VisibleChanged += new EventHandler(SubVisibleChanged);
        }

        /// <summary>
        /// フォームがロードされた直後に発生します。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void frmSubStart_Load(object sender, EventArgs e)
        {
            Output.WriteLine("frmSubStart_Load");
        }

        /// <summary>
        /// 表示／非表示時に発生するイベントの実装
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SubVisibleChanged(object sender, System.EventArgs e)
        {
            // VisibleChanged also fires on hiding, so the title, buttons and text are set again
            // only when the page appears, including on return visits.
            if ((sender as Control).Visible == true)
            {
                Output.WriteLine("SubVisibleChanged() frmSubStart.Visible={0}", this.Visible);
                QFUtilMain.Instance.UpdateMainTitleMessage("ファームウェアアップデート");
                QFUtilMain.Instance.UpdateMainButtonEnabled(true, true);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("R321J本体とPCをUSBケーブルで接続して");
                sb.AppendLine(String.Format("[{0}]ボタンを押してください",QFUtilMain.Instance.NextButton));

                this.lblMessage.Text = sb.ToString();
            }
        }
    }
}
