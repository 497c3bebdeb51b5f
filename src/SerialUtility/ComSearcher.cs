/*
 * Finds serial ports on a BackgroundWorker. Start clears earlier results and launches SearchPort,
 * which lists COM devices through SerialPortDetector.Instance and keeps those whose caption
 * contains one of ContainsKeys, when any are given. It then either records every kept port
 * (ListUp) or opens each in turn and lets the attached SerialObject decide through
 * StartCommunicate whether the right device answers. The pass repeats with a fresh device list
 * every 200 ms, up to 50 times, until Found is set or a cancel arrives. When the worker finishes
 * without a cancel, RunWorkerCompleted calls OnEndSearching, where results are read from ComPorts,
 * ComPortWithDevice and Found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.ComponentModel;
using System.Management;

namespace SerialUtility
{
    public class ComSearcher
    {
        private List<string> _ComPorts = null;
        public List<string> ComPorts
        {
            get
            {
                if (_ComPorts == null)
                {
                    _ComPorts = new List<string>();
                }
                return _ComPorts;
            }
        }

        /// <summary>
        /// ポート名とそのデバイスを結びつけたもの
        /// </summary>
        public class ComPortInfo
        {
            public string PortName
            {
                get
                {
                    return _port_name;
                }
                set
                {
                    _port_name = value;
                }
            }

            public string DeviceName
            {
                get
                {
                    return _device_name;
                }
                set
                {
                    _device_name = value;
                }
            }

            private string _port_name = string.Empty;
            private string _device_name = string.Empty;

            public ComPortInfo(string port_name, string device_name)
            {
                this.PortName = port_name;
                this.DeviceName = device_name;
            }

            /// <summary>
            /// Returns only the caption, so a list control showing these items displays device
            /// names while PortName keeps the COM name.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0}", this.DeviceName);
            }
        }

        private List<ComPortInfo> _com_port_with_device = null;
        public List<ComPortInfo> ComPortWithDevice
        {
            get
            {
                if (_com_port_with_device == null)
                {
                    _com_port_with_device = new List<ComPortInfo>();
                }
                return _com_port_with_device;
            }
        }

        private bool _found;
        public bool Found
        {
            get
            {
                return _found;
            }
            protected set
            {
                _found = value;
            }
        }

        /// <summary>
        /// None is the default value of Mode; only ListUp is tested, so None searches just like
        /// Search.
        /// </summary>
        public enum SearchMode
        {
            None,
            Search,     // SerialObjectで接続確認する
            ListUp,      // ユーザはComPortsプロパティを参照して使いたいポートを選択する
        }

        private SearchMode _mode;
        public SearchMode Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                _mode = value;
            }
        }

        /// <summary>
        /// Set true by Start before the worker runs and false in RunWorkerCompleted, so it covers
        /// the whole search, including one that was cancelled.
        /// </summary>
        private bool _searching;
        public bool Searching
        {
            get
            {
                return _searching;
            }
            protected set
            {
                _searching = value;
            }
        }

        /// <summary>
        /// Called on the worker's completion, and skipped when the search was cancelled.
        /// </summary>
        private EndSearchingDelegate _end_searching;
        public EndSearchingDelegate OnEndSearching
        {
            get
            {
                return _end_searching;
            }
            set
            {
                _end_searching = value;
            }
        }
        public delegate void EndSearchingDelegate();

        public ComSearcher()
        {
        }

        private System.ComponentModel.BackgroundWorker backgroundWorker;
        /// <summary>
        /// Supplies the serial settings used by Search mode and receives the data of each probed
        /// port. Without one, Search mode never finds a port, because StartCommunicate then returns
        /// false.
        /// </summary>
        private SerialObject _serial_object = null;
        public SerialObject SerialObject
        {
            get
            {
                return _serial_object;
            }
            set
            {
                _serial_object = value;
            }
        }

        /// <summary>
        /// Substrings matched against each device caption. An empty list lets every device through,
        /// while captions containing "bootloader" never match a key.
        /// </summary>
        private List<string> _containskeys = null;
        public List<string> ContainsKeys
        {
            get
            {
                if (_containskeys == null)
                {
                    _containskeys = new List<string>();
                }
                return _containskeys;
            }
            set
            {
                _containskeys = value;
            }
        }

        /// <summary>
        /// Creates a new worker with all three handlers on every call, so each Start uses a fresh
        /// worker; it always returns true.
        /// </summary>
        private bool InitBackgroundWorker()
        {
            // BackgroundWorkerクラスのインスタンスを作成
            this.backgroundWorker = new BackgroundWorker();

            // 作成できた場合のみ設定する
            if (backgroundWorker != null)
            {
                // キャンセル可能なBackgroundWorkerにする
                this.backgroundWorker.WorkerSupportsCancellation = true;

                // イベントハンドラの追加
                this.backgroundWorker.DoWork += new DoWorkEventHandler(DoWork);
                this.backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(ProgressChanged);
                this.backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted);
            }
            return true;
        }

        private bool _cancel_request = false;
        public bool CancelRequest
        {
            get
            {
                return _cancel_request;
            }
            set
            {
                _cancel_request = value;
            }
        }

        /// <summary>
        /// SearchPort checks for cancellation only between passes, at the start of a pass and after
        /// the 200 ms pause, so a TryConnect already running finishes first. OnEndSearching is then
        /// skipped.
        /// </summary>
        public void CancelBackgroundWorker()
        {
            this.CancelRequest = true;
            if (backgroundWorker != null)
            {
                backgroundWorker.CancelAsync();
            }
        }

        private void DoWork(Object sender, DoWorkEventArgs e)
        {
            // 探索可能状態にする
            this._cancel_request = false;

            // 状態を変更
            this.Searching = true;

            // 探索
            SearchPort(e);
        }

        private void ProgressChanged(Object sender, ProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Runs after SearchPort returns or throws. If it threw, the exception is carried in
        /// e.Error, and OnEndSearching still runs unless a cancel was requested.
        /// </summary>
        private void RunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {
            // 状態を更新
            this.Searching = false;

            // キャンセル要求があった場合は何もしない
            if (_cancel_request || e.Cancelled)
            {
                return;
            }

            // BackgroundWorker の処理の中で完了の処理をしたかった。
            // しかし、BackgroundWorker で フォーム操作すると
            // オブジェクトにアクセスできなくてException。
            // ここならアクセスできる
            if (OnEndSearching != null)
            {
                OnEndSearching();
            }
        }

        /// <summary>
        /// Returns true once the worker has been started; the results arrive later, through
        /// OnEndSearching.
        /// </summary>
        public bool Start()
        {
            // 記憶していたポートリストをクリア
            ComPorts.Clear();
            ComPortWithDevice.Clear();

            // 状態の更新
            this.Found = false;
            this.Searching = false;

            // BackroundWorkerを初期化(条件外は中断とする)
            if (!InitBackgroundWorker())
            {
                return false;
            }

            // 状態を変更
            this.Searching = true;

            //非同期処理で行う
            this.backgroundWorker.WorkerReportsProgress = true;
            this.backgroundWorker.RunWorkerAsync();

            return true;
        }

        /// <summary>
        /// Builds a display name for a WMI device. When the upper-cased PNPDeviceID contains the
        /// USB ID tested here, the name is fixed and ends with the COM key in parentheses, and it
        /// includes "bootloader" unless the ID has interface &amp;MI_00. For key COM5 and an ID
        /// with &amp;MI_00, the result ends in "(COM5)". Otherwise the WMI Caption is returned, or
        /// an empty string when it is null.
        /// </summary>
        public static string GetDeviceCaption(string key, ManagementObject m)
        {
            string pnp_deviceid = Convert.ToString(m.Properties["PNPDeviceID"].Value).ToUpper();
            if (pnp_deviceid.Contains("USB\\VID_04D8&PID_EA69"))
            {
                if (pnp_deviceid.Contains("&MI_00"))
                {
                    return "QX-001R3J (" + key + ")";
                }
                else
                {
                    return "QX-001R3J bootloader (" + key + ")";
                }
            }
            else
            {
                return Convert.ToString(m.Properties["Caption"].Value);
            }
        }

        /// <summary>
        /// USB-Serial変換器を検索する
        /// </summary>
        private void SearchPort(DoWorkEventArgs e)
        {
            // ポート情報を取得
            Dictionary<string, ManagementObject> detected_devices = SerialPortDetector.Instance.GetComDeviceList();
            Dictionary<string, ManagementObject> com_devices = new Dictionary<string, ManagementObject>();

            // 取れた情報の一覧を作る
            StringBuilder sb = new StringBuilder();
            foreach (string key in detected_devices.Keys)
            {
                com_devices.Add(key, detected_devices[key]);
            }
            foreach (string key in com_devices.Keys)
            {
                ManagementObject mo = com_devices[key];

                string caption = GetDeviceCaption(key, mo);

                string str = string.Format("{0}:{1}", key, caption);
                sb.AppendLine(str);
            }

            // 探査項目の設定
            int baudrate = 0;           // ダミー接続感触　ボーレート
            StopBits stop_bits;         // ダミー接続感触　ストップビット
            Parity parity;              // ダミー接続感触　パリティ
            int data_bits, read_timeout, write_timeout;
            // Settings are read once per search. Without a SerialObject, baudrate stays 0 and the
            // rest become 8 data bits, no parity, one stop bit and zero timeouts.
            // SerialObject.Searching stays true until SearchPort returns normally.
            if (SerialObject != null)
            {
                SerialObject.Searching = true;

                // 使われたくないのでここで設定したものを入れておく
                baudrate = SerialObject.Baudrate;
                parity = SerialObject.Parity;
                data_bits = SerialObject.DataBits;
                stop_bits = SerialObject.StopBits;
                read_timeout = SerialObject.ReadTimeout;
                write_timeout = SerialObject.WriteTimeout;
            }
            else
            {
                parity = Parity.None;
                data_bits = 8;
                stop_bits = StopBits.One;
                read_timeout = write_timeout = 0;
            }

            // There are up to 50 passes, and each is followed by a 200 ms sleep, so a search that
            // finds nothing waits about 10 s plus the time the WMI queries and probes take.
            const int retry_count = 50;
            int countdown = retry_count;
            do
            {
                // キャンセル要求があった場合は何もしない
                if (_cancel_request)
                {
                    break;
                }

                // 中断されたら何もしない
                if (this.backgroundWorker.CancellationPending == true)
                {
                    e.Cancel = true;
                    break;
                }

                // In ListUp mode every kept port of the pass is added; in Search mode the loop
                // stops at the first port that TryConnect accepts.
                foreach (string key in com_devices.Keys)
                {
                    ManagementObject mo = com_devices[key];
                    // 指定したものじゃなければ何もしない
                    if (0 < ContainsKeys.Count)
                    {
                        bool contains = false;

                        // QX-001R3Jであるかチェックを行う
                        string caption = GetDeviceCaption(key, mo);

                        foreach (string contains_key in ContainsKeys)
                        {
                            // A caption passes if it contains any key and is not a bootloader
                            // caption.
                            if (caption.Contains(contains_key) && !caption.Contains("bootloader"))
                            {
                                contains = true;
                                break;
                            }
                        }
                        if (!contains)
                        {
                            continue;
                        }
                    }

                    // ListUp指定の場合
                    if (Mode == SearchMode.ListUp)
                    {
                        // 全部通知する
                        ComPorts.Add(key);
                        ComPortWithDevice.Add(new ComPortInfo(key, GetDeviceCaption(key, mo)));
                        // Any listed port sets Found, so ListUp ends after the first pass that
                        // lists at least one port. When no device passes the filter, it keeps
                        // retrying for all 50 passes.
                        this.Found = true;
                    }
                    else
                    {
                        // ポートとUSB-UART間をトライして検索
                        if (TryConnect(key, baudrate, parity, data_bits, stop_bits, read_timeout, write_timeout, 1))
                        {
                            this.Found = true;
                            break;
                        }
                    }
                }
                if (this.Found)
                {
                    break;
                }

                // 少し待ってから再取得する
                System.Threading.Thread.Sleep(200);

                // キャンセル要求があった場合は何もしない
                if (_cancel_request)
                {
                    break;
                }

                // 中断されたら何もしない
                if (this.backgroundWorker.CancellationPending == true)
                {
                    e.Cancel = true;
                    break;
                }

                // クリアして再取得
                com_devices.Clear();
                try
                {
                    com_devices = SerialPortDetector.Instance.GetComDeviceList();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                countdown--;
            }
            while (countdown > 0);

            if (this.SerialObject != null)
            {
                this.SerialObject.Searching = false;
            }
        }

        /// <summary>
        /// Removing the handler with a new delegate works because delegates compare equal by target
        /// and method. The ref parameter sets the caller's variable to null, so a second call does
        /// nothing.
        /// </summary>
        void Disconnect(ref SafeSerialPort com)
        {
            if (com != null)
            {
                com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
                if (com.IsOpen)
                {
                    com.Close();
                }
                com.Dispose();
                com = null;
            }
        }

        /// <summary>
        /// Opens the port with the given settings, tries up to retry_num times 100 ms apart, and
        /// asks StartCommunicate to confirm the device. The finally block always closes and
        /// disposes the port, so the whole exchange has to happen inside StartCommunicate.
        /// Exceptions are logged and give false.
        /// </summary>
        bool TryConnect(string port, int baudrate, Parity parity, int data_bits, StopBits stop_bits, int read_timeout, int write_timeout, int retry_num)
        {
            bool result = false;
            SafeSerialPort com = null;
            try
            {
                com = new SafeSerialPort(port, baudrate, parity, data_bits, stop_bits);

                // 受信の通知先をセットする
                com.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(com_DataReceived);

                // コネクタへの信号線のON(通信可能状態へ)
                com.RtsEnable = true;

                // 各種タイムアウトを設定
                com.ReadTimeout = read_timeout;
                com.WriteTimeout = write_timeout;

                // ポートを開く
                int count = 0;
                // A successful Open breaks before the sleep, leaving count below retry_num. With
                // retry_num 1, a failed open leaves count at 1 and the result false.
                for (count = 0; count < retry_num; count++)
                {
                    try
                    {
                        com.Open();
                        if (com.IsOpen)
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        SerialUtilityLog.ExceptionProc("TryConnect", ex);
                    }
                    System.Threading.Thread.Sleep(100);
                }
                // Open成功確認 OK
                if (count < retry_num)
                    result = StartCommunicate(com);
            }
            catch (Exception ex)
            {
                SerialUtilityLog.ExceptionProc("TryConnect", ex);
            }
            finally
            {
                Disconnect(ref com);
            }
            return result;
        }

        /// <summary>
        /// Returns false without a SerialObject; otherwise that object's answer decides whether the
        /// port is the wanted one.
        /// </summary>
        public bool StartCommunicate(SafeSerialPort com)
        {
            if (this.SerialObject != null)
            {
                return SerialObject.StartCommunicate(com);
            }
            return false;
        }

        /// <summary>
        /// データを受信したときに呼び出される
        /// </summary>
        private void com_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // Raised on the serial port's own event thread, not the worker thread; data from a
            // probed port is handed to SerialObject.DataReceived.
            if (this.SerialObject != null)
            {
                SerialObject.DataReceived(sender, e);
            }
        }
    }
}
