/*
 * Wizard page where the user picks the COM port the device is connected to. Each time it is shown
 * it clears the stored port, sets the title and instructions, and starts a ComSearcher in list-up
 * mode with the next button disabled. When the search ends, OnSearchCOMEnd re-enables the button
 * and fills the drop-down, preselecting a USB serial entry when one is found. When the user
 * presses next, QFUtilMain raises BeforeChanging, and OnBeforeChanging cancels the change unless a
 * port with a name is selected, otherwise storing that name in QFUtilMain.COMPort.
 */
using System;
using System.Windows.Forms;
using System.Text;

using Utility;
using SerialUtility;

namespace QFUtil
{
    /// <summary>
    /// $[SubForm]
    /// </summary>
    public partial class frmSubPortSelect : Form
    {
        /// <summary>
        /// Created on the first search and reused on later visits to the page.
        /// </summary>
        protected ComSearcher _searcher = null;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public frmSubPortSelect()
        {
            InitializeComponent();

            this.VisibleChanged += new EventHandler(SubVisibleChanged);
        }

        /// <summary>
        /// フォームがロードされた直後に発生します。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void frmSubPortSelect_Load(object sender, EventArgs e)
        {
            Output.WriteLine("frmSubPortSelect_Load");
        }

        /// <summary>
        /// 子画面が表示された時にCOMポートの随時更新を始める
        /// </summary>
        private void StartSearchCOM()
        {
            QFUtilMain.Instance.UpdateMainButtonEnabled(false, true);
            // Cleared first so ports from an earlier visit are not listed twice when the results
            // are added again.
            this.cmbPortList.Items.Clear();

            if (this._searcher == null)
            {
                this._searcher = new ComSearcher();
            }

            _searcher.ContainsKeys.Add("Arduino");
            _searcher.ContainsKeys.Add("USB Serial");
            _searcher.ContainsKeys.Add("USB シリアル");

            this._searcher.SerialObject = null;
            this._searcher.Mode = ComSearcher.SearchMode.ListUp;
            // The end callback is assigned before Start so it is in place when the search
            // finishes.
            this._searcher.OnEndSearching = new ComSearcher.EndSearchingDelegate(this.OnSearchCOMEnd);

            this._searcher.Start();
        }

        /// <summary>
        /// Runs when the searcher ends; the next button is re-enabled even when no port was found,
        /// in which case the list stays empty and OnBeforeChanging will cancel.
        /// </summary>
        private void OnSearchCOMEnd()
        {
            Output.WriteLine("OnSearchCOMEnd()");
            QFUtilMain.Instance.UpdateMainButtonEnabled(true, true);

            if (this._searcher.ComPorts.Count <= 0) { return; }

            if (this._searcher != null)
            {
                int index = 0;
                int default_index = -1;

                foreach (ComSearcher.ComPortInfo item in this._searcher.ComPortWithDevice)
                {
                    // Each ComPortInfo is added as an object, so the drop-down shows its ToString
                    // text and SelectedItem returns the same object later.
                    this.cmbPortList.Items.Add(item);

                    if ((item.DeviceName.Contains("USB シリアル") == true) ||
                        (item.DeviceName.Contains("USB Serial") == true))
                    {
                        // Later matches overwrite earlier ones, so the last matching entry wins;
                        // for example, if entries 1 and 2 of three match, default_index ends at 2.
                        default_index = index;
                    }

                    index++;
                }

                // With no match, nothing is preselected and the user has to choose.
                if (default_index != -1)
                {
                    this.cmbPortList.SelectedIndex = default_index;
                }
            }
        }

        /// <summary>
        /// 表示／非表示時に発生するイベントの実装
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SubVisibleChanged(object sender, System.EventArgs e)
        {
            // VisibleChanged also fires on hiding, and only the showing path does any work.
            if ((sender as Control).Visible == true)
            {
                // Cleared so COMPort only ever holds a port chosen during the current visit.
                QFUtilMain.Instance.COMPort = String.Empty;

                Output.WriteLine("SubVisibleChanged() frmSubPortSelect.Visible={0}", this.Visible);
                QFUtilMain.Instance.UpdateMainTitleMessage("ポートを選択してください");
                QFUtilMain.Instance.UpdateMainButtonEnabled(true, true);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("下のリストの中から");
                sb.AppendLine("R321JとUSBケーブルで接続した");
                sb.AppendLine("COMポートを選択して");
                sb.AppendLine(String.Format("[{0}]ボタンを押してください", QFUtilMain.Instance.NextButton));

                this.lblMessage.Text = sb.ToString();
                // StartSearchCOM disables the next button again until the search ends, overriding
                // the enable above.
                this.StartSearchCOM();
            }
        }

        public void OnBeforeChanging(object sender, BeforeChangingEventArgs e)
        {
            // Receives BeforeChanging for every page change; when another page is on screen it
            // returns without touching Cancel.
            if (QFUtilMain.Instance.Current != this) { return; }

            // マルチスレッドの時はスレッドを合わせる
            if (this.InvokeRequired == true)
            {
                // Invoke runs the handler on the UI thread and waits, so any Cancel it sets is
                // already visible to ClickNext when this returns.
                this.Invoke(new EventHandler<BeforeChangingEventArgs>(OnBeforeChanging), new object[] { sender, e });
                return;
            }

            // No selection, so leaving is blocked.
            if (this.cmbPortList.SelectedItem == null)
            {
                e.Cancel = true;
                return;
            }

            ComSearcher.ComPortInfo info = this.cmbPortList.SelectedItem as ComSearcher.ComPortInfo;

            if (info == null)
            {
                e.Cancel = true;
                return;
            }
            // An entry without a port name cannot be used, so leaving is blocked.
            if (String.IsNullOrEmpty(info.PortName) == true)
            {
                e.Cancel = true;
                return;
            }
            // 選択したポートを覚えておく
            QFUtilMain.Instance.COMPort = info.PortName;
        }
    }
}
