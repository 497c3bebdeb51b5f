/*
 * Keeps a list of the system's COM port names and reports changes between snapshots, and
 * ChangePortEventArgs carries the name of the port that appeared or disappeared. Start takes a
 * first snapshot without raising events, and then a task repeats UpdatePortList until Stop sets
 * the flag it checks. Every update and every PortList read take lockObject, and both events are
 * raised while that lock is held, on the polling thread. GetComDeviceList is separate from the
 * polling and queries WMI each time it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Management;
using System.Net.NetworkInformation;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace SerialUtility
{
    // COMポート増減のイベントハンドラ
    public class ChangePortEventArgs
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

        private string _port_name = string.Empty;

        public ChangePortEventArgs()
        {
            PortName = string.Empty;
        }

        public ChangePortEventArgs(string port_name)
        {
            PortName = port_name;
        }
    }

    /// <summary>
    /// Polls SerialPort.GetPortNames every Interval ms on a background task and raises OnAddPort
    /// and OnDecreasedPort for the differences. GetComDeviceList maps COM names to WMI PnP devices
    /// for ComSearcher.
    /// </summary>
    public class SerialPortDetector
    {
        private static SerialPortDetector _instance;

        /// <summary>
        /// インスタンスを保持するプロパティ
        /// </summary>
        public static SerialPortDetector Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SerialPortDetector();
                }
                return _instance;
            }
        }

        /// <summary>
        /// ロック用インスタンス
        /// </summary>
        private object lockObject = new object();

        /// <summary>
        /// COMポート リスト保持用
        /// </summary>
        private List<string> _port_list;

        /// <summary>
        /// COMポート リスト保持用
        /// </summary>
        public List<string> PortList
        {
            // The lock covers only reading the field. The caller receives the detector's own list,
            // which later updates clear and refill in place.
            get
            {
                List<string> port_list = null;

                lock (lockObject)
                {
                    port_list = _port_list;
                }

                return port_list;
            }
        }

        public delegate void ChangePortEventHandler(object sender, ChangePortEventArgs e);

        // COMポートの増加時に発生するイベント
        public event ChangePortEventHandler OnAddPort;
        // COMポートの減少時に発生するイベント
        public event ChangePortEventHandler OnDecreasedPort;

        // リストの取得間隔(ミリ秒)
        private int _interval = 500;
        /// <summary>
        /// Read at each sleep, so a new value applies from the next pause of the polling loop.
        /// </summary>
        public int Interval
        {
            get
            {
                return _interval;
            }
            set
            {
                lock (lockObject)
                {
                    _interval = value;
                }
            }
        }

        // 停止要求のフラグ
        private bool _stop_req;

        // リストの取得を停止する
        public void Stop()
        {
            // Only sets the flag. The loop sees it after its current update and sleep, so polling
            // ends within about one Interval.
            _stop_req = true;
        }

        public SerialPortDetector()
        {
            _port_list = new List<string>();
        }

        // デストラクタ
        ~SerialPortDetector()
        {
            // オブジェクト解放時に確実に止まるようにデストラクタに記述しておく
            Stop();
        }

        // リストの取得を開始する
        public void Start()
        {
            // 最初は差分をとらない用比較する
            UpdatePortList(true);

            // 停止要求のフラグ
            _stop_req = false;

            // 情報の取得を開始する
            Task.Factory.StartNew(UpdateProc);
        }

        // ポートの取得
        protected void UpdateProc()
        {
            // Runs on the task started by Start; an exception thrown by Update ends the loop and
            // stays in that task.
            while (!_stop_req)
            {
                Update();
                System.Threading.Thread.Sleep(Interval);
            }
        }

        // 情報の更新
        public void Update()
        {
            UpdatePortList(false);
        }

        private bool _debug_out;
        public bool DebugOut
        {
            get
            {
                return _debug_out;
            }
            set
            {
                _debug_out = value;
            }
        }

        private void WriteLine(string line)
        {
            WriteLine("{0}", line);
        }
        private void WriteLine(string format, params object[] args)
        {
            if (DebugOut)
            {
                Console.WriteLine(format, args);
            }
        }

        /// <summary>
        /// COMポート名をキーにしたデバイスの一覧を取得する
        /// </summary>
        public Dictionary<string, ManagementObject> GetComDeviceList()
        {
            // Matches COM followed by one to three digits with no leading zero, COM1 to COM999.
            // The first match in the device name is used, so "USB Serial Device (COM12)" gives
            // COM12.
            string com_pattern = @"(COM[1-9][0-9]?[0-9]?)";
            Dictionary<String, ManagementObject> com_device_list = new Dictionary<string, ManagementObject>();

            // COMポート名のみを取得する用の正規表現
            Regex reg = new Regex(com_pattern);

            // すべてのPnPデバイスを検索してポート名が取れたら格納していく
            using ManagementClass pnps = new ManagementClass("Win32_PnPEntity");
            using ManagementObjectCollection pnp_instances = pnps.GetInstances();
            foreach (ManagementObject pnp in pnp_instances)
            {
                // デバイス名(non-exist時はnull)
                Object dev_name = pnp.GetPropertyValue("Name");
                if (dev_name != null)
                {
                    string str_dev_name = dev_name.ToString();

                    // 名前にCOMポート名があるか検索
                    if (reg.IsMatch(str_dev_name))
                    {
                        // あったのでポート名を格納する
                        string com_port_name = reg.Match(str_dev_name).Value;
                        // If two device names yield the same COM name, Add throws
                        // ArgumentException and no list is returned.
                        com_device_list.Add(com_port_name, pnp);

                        // デバイスリストの情報を吐き出す
                        WriteLine("----- [Properties]");
                        // The property and network interface dumps are written only when DebugOut
                        // is set, and they do not affect the result.
                        foreach (PropertyData pd in pnp.Properties)
                        {
                            string property_name = pd.Name;
                            Object value = pnp.GetPropertyValue(property_name);
                            WriteLine("[{0}] = [{1}]", property_name, value);
                        }
                        WriteLine("-----------------");
                    }
                }
            }

            // ネットワークインターフェースを列挙する
            foreach (NetworkInterface network_interface in NetworkInterface.GetAllNetworkInterfaces())
            {
                WriteLine("[{0}] [{1}] [{2}]", network_interface.Name, network_interface.GetPhysicalAddress(), network_interface.Description);
            }

            return com_device_list;
        }

        /// <summary>
        /// Compares a fresh GetPortNames snapshot with the stored list and then replaces the list
        /// with the snapshot. For a stored COM3, COM4 and a snapshot COM4, COM5, OnDecreasedPort
        /// fires for COM3 and OnAddPort for COM5, and the list becomes COM4, COM5. With init set,
        /// no event fires and the list is only filled. Events pass null as the sender.
        /// </summary>
        protected void UpdatePortList(bool init = false)
        {
            // ロックしてリストを更新する
            lock (lockObject)
            {
                // 新たに取得
                string[] get_com_port_list = SerialPort.GetPortNames();

                // 最初の存在するポートの場合はイベントを発生させない
                if (!init)
                {
                    // 今のリストに無いものがあった場合は、
                    // ポートが減った
                    foreach (string old_port_name in _port_list)
                    {
                        if (!get_com_port_list.Contains(old_port_name) && !init)
                        {
                            if (OnDecreasedPort != null)
                            {
                                OnDecreasedPort(null, new ChangePortEventArgs(old_port_name));
                            }
                        }
                    }
                }

                // さっき取ったやつが無いものはポートが増えた
                foreach (string com_port_name in get_com_port_list)
                {
                    if (!_port_list.Contains(com_port_name))
                    {
                        // 最初の存在するポートの場合はイベントを発生させない
                        if (!init && OnAddPort != null)
                        {
                            OnAddPort(null, new ChangePortEventArgs(com_port_name));
                        }

                        // 更新する
                        _port_list.Add(com_port_name);
                    }
                }

                // 更新する
                _port_list.Clear();
                _port_list.AddRange(get_com_port_list);
            }
        }
    }
}
