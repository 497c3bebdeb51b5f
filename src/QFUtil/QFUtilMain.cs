/*
 * Holds one shared instance that stores the wizard's values (license code, chosen COM port,
 * next-button caption) and moves between the sub-forms shown inside a panel. Sub-forms call the
 * Update methods, which raise events for whatever form subscribed, so they can change the title
 * and the button states without a reference to that form. ClickNext first raises BeforeChanging so
 * the current page can veto, then picks the next page in a fixed order by form name. Call
 * Initialize and InitFormInControl before ClickNext or Current, since the page manager is null
 * until InitFormInControl runs.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Utility;

namespace QFUtil
{
    /// <summary>
    /// プログラムの本体
    /// </summary>
    public class QFUtilMain
    {
        /// <summary>
        /// ライセンスコードの一時的な記憶場所
        /// </summary>
        public string AquestalkLicenseCode { get; set; } = string.Empty;


        /// <summary>
        /// Set by the port selection page only when the user leaves it with a valid port, and
        /// cleared every time that page is shown.
        /// </summary>
        public string COMPort { get; set; } = string.Empty;

        /// <summary>
        /// Caption of the next button, inserted into the sub-forms' instruction text as
        /// "[caption]".
        /// </summary>
        public string NextButton { get; set; } = string.Empty;
        /// <summary>
        /// タイトルの更新イベント
        /// </summary>
        public event EventHandler<SetMainTitleMessageEventArgs> SetMainTitleMessage = null;

        /// <summary>
        /// 次へボタンの使用可否を更新イベント
        /// </summary>
        public event EventHandler<SetMainButtonEnableEventArgs> SetMainButtonEnable = null;

        /// <summary>
        /// 表示が切替わる前の確認イベント
        /// </summary>
        public event EventHandler<BeforeChangingEventArgs> BeforeChanging = null;

        /// <summary>
        /// 唯一のインスタンス
        /// </summary>
        #region public static QFUtilMain Instance{ get; }
        protected static QFUtilMain _instance;
        /// <summary>
        /// Creates the object on first read and returns that same object afterwards; the protected
        /// constructor keeps outside code from making others.
        /// </summary>
        public static QFUtilMain Instance
        {
            get
            {
                if (_instance == null) { _instance = new QFUtilMain(); }
                return _instance;
            }
        }
        #endregion

        /// <summary>
        /// メインフォーム
        /// </summary>
        #region Form MainForm{ get; }
        private Form _main_form;
        public Form MainForm
        {
            get
            {
                return this._main_form;
            }
            protected set
            {
                this._main_form = value;
            }
        }
        #endregion

        /// <summary>
        /// 表示しているサブフォームのインスタンス
        /// </summary>
        public Control Current
        {
            // Delegates to the page manager, so reading this before InitFormInControl throws
            // because the field is still null.
            get { return this._form_in_control.Current(); }
        }

        /// <summary>
        /// サブフォームの管理オブジェクト
        /// </summary>
        private FormInControl _form_in_control = null;

        #region Constructor

        /// <summary>
        /// protectedなコンストラク
        /// </summary>
        protected QFUtilMain() { }
        #endregion

        /// <summary>
        /// 汎用ユーティリティのタイトルメッセージを強制変更するイベントを呼び出す
        /// </summary>
        /// <param name="title">タイトルメッセージ</param>
        /// <param name="foreground">表示文字色</param>
        /// <param name="background">背景色</param>
        public void UpdateMainTitleMessage(string title, Color foreground, Color background)
        {
            // With no subscribers the call does nothing.
            if (this.SetMainTitleMessage != null)
            {
                this.SetMainTitleMessage(this, new SetMainTitleMessageEventArgs(title, foreground, background));
            }
        }

        /// <summary>
        /// 汎用ユーティリティのタイトルメッセージを強制変更するイベントを呼び出す
        /// </summary>
        /// <param name="title">タイトルメッセージ</param>
        public void UpdateMainTitleMessage(string title)
        {
            if (this.SetMainTitleMessage != null)
            {
                // Same as the three-argument overload but with the system's default control text
                // and background colors.
                this.SetMainTitleMessage(this, new SetMainTitleMessageEventArgs(title, SystemColors.ControlText, SystemColors.Control));
            }
        }

        /// <summary>
        /// ボタン状態の通知
        /// </summary>
        /// <param name="next_enabled">次へボタンの使用可否</param>
        /// <param name="exit_enabled">終了ボタンの使用可否</param>
        public void UpdateMainButtonEnabled(bool next_enabled, bool exit_enabled = true)
        {
            // exit_enabled defaults to true, so callers that only pass next_enabled leave the exit
            // button usable.
            if (this.SetMainButtonEnable != null)
            {
                this.SetMainButtonEnable(this, new SetMainButtonEnableEventArgs(next_enabled, exit_enabled));
            }
        }

        /// <summary>
        /// 初期化コード
        /// </summary>
        /// <param name="main_form">呼び出し元のフォーム</param>
        /// <returns></returns>
        public bool Initialize(System.Windows.Forms.Form main_form)
        {
            // Only stores the form and always reports success.
            this.MainForm = main_form;
            return true;
        }

        /// <summary>
        /// サブフォームの登録と画面初期化処理
        /// </summary>
        /// <param name="target">サブフォームを描画する対象となるPanel</param>
        /// <returns></returns>
        public bool InitFormInControl(Control target)
        {
            // Every page is added to one manager bound to the target panel; Select and the name
            // checks in ClickNext find pages by their designer Name.
            this._form_in_control = new FormInControl(target);
            this._form_in_control.Background = Color.FromArgb(246, 249, 250);

            frmSubInputLicense license = new frmSubInputLicense();
            // Only the license and port pages subscribe, so only they can cancel leaving; the port
            // page's handler ignores the event unless it is the current page.
            BeforeChanging += license.OnBeforeChanging;
            this._form_in_control.Add(license);

            this._form_in_control.Add(new frmSubStart());

            frmSubPortSelect port = new frmSubPortSelect();
            BeforeChanging += port.OnBeforeChanging;
            this._form_in_control.Add(port);

            this._form_in_control.Add(new frmSubUpdate());

            // 初期画面指定
            this._form_in_control.Select("frmSubStart");
            // Always reports success.
            return true;
        }


        /// <summary>
        /// 次へボタンの発生イベントハンドラ
        /// </summary>
        public void ClickNext()
        {
            // Every handler receives the same args object, so any one of them setting Cancel stops
            // the change.
            if (this.BeforeChanging != null)
            {
                BeforeChangingEventArgs ev = new BeforeChangingEventArgs();
                this.BeforeChanging(this, ev);
                // Cancelled: the current page stays on screen.
                if (ev.Cancel == true) { return; }
            }

            // Fixed order Start → InputLicense → PortSelect → Update; compared by the page's Name.
            string change_form = string.Empty;
            if (this._form_in_control.Current().Name == "frmSubStart")
            {
                change_form = "frmSubInputLicense";
            }
            else if (this._form_in_control.Current().Name == "frmSubInputLicense")
            {
                change_form = "frmSubPortSelect";
            }
            else if (this._form_in_control.Current().Name == "frmSubPortSelect")
            {
                change_form = "frmSubUpdate";
            }
            else
            {
                // From frmSubUpdate, or any name not listed above, the wizard returns to the start
                // page.
                change_form = "frmSubStart";
            }

            this._form_in_control.Select(change_form);
        }
    }
}
