/*
 * Base class for a device protocol used with ComSearcher. It holds the serial settings a search
 * opens ports with, plus the send and wait helpers a derived class builds its exchanges on. A
 * derived class implements StartCommunicate, which runs the probe on an open port, and
 * DataReceived, which gets the port's data and has to Set RespWait when a reply arrives for
 * SendAndWait to succeed. SendAndWait writes a command through Send and blocks until RespWait is
 * Set or the timeout passes. Received and ReceivedString are cleared before each send and can be
 * written only by derived classes.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace SerialUtility
{

    public abstract class SerialObject
    {
        private bool _debug_out = false;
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

        private string _port = string.Empty;
        public string Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
            }
        }

        private int _baudrate;
        public int Baudrate
        {
            get
            {
                return _baudrate;
            }
            set
            {
                _baudrate = value;
            }
        }

        private int _retry_num = 1; // リトライする回数
        public int RetryNum
        {
            get
            {
                return _retry_num;
            }
            set
            {
                _retry_num = value;
            }
        }

        private Parity _parity;
        public Parity Parity
        {
            get
            {
                return _parity;
            }
            set
            {
                _parity = value;
            }
        }

        private int _data_bits;
        public int DataBits
        {
            get
            {
                return _data_bits;
            }
            set
            {
                _data_bits = value;
            }
        }

        private System.IO.Ports.StopBits _stop_bits;
        public System.IO.Ports.StopBits StopBits
        {
            get
            {
                return _stop_bits;
            }
            set
            {
                _stop_bits = value;
            }
        }

        /// <summary>
        /// Milliseconds, copied onto each probed port by ComSearcher; 500 unless the constructor is
        /// given another value.
        /// </summary>
        private int _read_timeout;
        public int ReadTimeout
        {
            get
            {
                return _read_timeout;
            }
            set
            {
                _read_timeout = value;
            }
        }

        private int _write_timeout;
        public int WriteTimeout
        {
            get
            {
                return _write_timeout;
            }
            set
            {
                _write_timeout = value;
            }
        }

        /// <summary>
        /// M5Stackからの応答が帰ってきたことを通知するためのAutoResetEvent
        /// </summary>
        private System.Threading.AutoResetEvent _resp_wait = null;
        protected System.Threading.AutoResetEvent RespWait
        {
            get
            {
                return _resp_wait;
            }
            set
            {
                _resp_wait = value;
            }
        }

        // 検索モードが動いているか判定するフラグ
        private bool _searching;
        /// <summary>
        /// ComSearcher sets this to true for the duration of a search that uses this object.
        /// </summary>
        public bool Searching
        {
            get
            {
                return _searching;
            }
            set
            {
                _searching = value;
            }
        }

        // 受け取りを待tっている状態かを表す
        private bool _received;
        public bool Received
        {
            get
            {
                return _received;
            }
            protected set
            {
                _received = value;
            }
        }

        // 受け取り先の文字列
        private string _received_string = string.Empty;
        public string ReceivedString
        {
            get
            {
                return _received_string;
            }
            protected set
            {
                _received_string = value;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SerialObject(int baudrate, int retry_num = 1, Parity parity = Parity.None, int data_bits = 8, StopBits stop_bits = StopBits.One, int read_timeout = 500, int write_timeout = 500)
        {
            // The defaults give 8 data bits, no parity, one stop bit and 500 ms timeouts, so only
            // the baud rate has to be given.
            this.Baudrate = baudrate;
            this.RetryNum = retry_num;
            this.Parity = parity;
            this.DataBits = data_bits;
            this.StopBits = stop_bits;
            this.ReadTimeout = read_timeout;
            this.WriteTimeout = write_timeout;
        }

        /// <summary>
        /// デバッグフラグがあった場合にコンソールへ出力する
        /// </summary>
        /// <param name="line">出力内容</param>
        protected void DebugOutWriteLine(String line)
        {
            if (DebugOut)
            {
                Console.WriteLine("[DEBUG] {0},{1}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"), line);
            }
        }

        /// <summary>
        /// コマンドを送信する
        /// </summary>
        /// <param name="com">送信先のCOM(接続状態は関知しない)</param>
        /// <param name="cmd">送信したいコマンド</param>
        public bool Send(SafeSerialPort com, string cmd)
        {
            try
            {
                // Reply state is reset before the open check, so even a failed send clears an
                // earlier reply. A null com throws inside the try and gives false.
                this.Received = false;
                this.ReceivedString = string.Empty;
                if (!com.IsOpen)
                {
                    return false;
                }
                DebugOutWriteLine(cmd.Replace("\r", ""));
                // SerialPort.Write(string) encodes with the port's Encoding and adds no line
                // ending, so any terminator, such as the \r removed from the debug line, has to be
                // part of cmd.
                com.Write(cmd);
            }
            catch (Exception ex)
            {
                SerialUtilityLog.ExceptionProc("Send", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checked only before a command is sent; a wait already in progress runs on to its
        /// timeout.
        /// </summary>
        private bool _stop_request = false;
        public bool StopRequest
        {
            get
            {
                return _stop_request;
            }
            set
            {
                _stop_request = value;
            }
        }

        /// <summary>
        /// M5Stackにコマンドを送付し、応答をwait_msec待つ
        /// </summary>
        /// <param name="com">接続先のポート</param>
        /// <param name="cmd">送付するコマンド</param>
        /// <param name="wait_msec">タイムアウトとして扱う時間(ミリ秒)</param>
        /// <returns>成功ならTrue</returns>
        public bool SendAndWait(SafeSerialPort com, string cmd, int wait_msec)
        {
            // Returns false when a stop is requested, when the send fails, when no reply comes
            // within wait_msec, or when an exception is caught. A new event per call keeps a late
            // Set from an earlier command from ending this wait.
            try
            {
                // 停止要求があれば送信しない
                if (StopRequest)
                {
                    DebugOutWriteLine(string.Format("[INFO ] Detect stop request no send command (cmd={0}).", cmd.Replace("\r", "")));
                    return false;
                }

                // 別のイベントを使い回すとややこしいので新規に作る
                RespWait = new AutoResetEvent(false);

                // 送付と応答
                if (!Send(com, cmd))
                {
                    DebugOutWriteLine("[ERROR] Send failure.");
                    return false;
                }

                // The event is created before Send, so a reply signalled before WaitOne starts is
                // not lost: the event stays set and WaitOne returns at once. With wait_msec 1000
                // and no reply, the call returns false after about one second, and -1 waits
                // indefinitely.
                if (!RespWait.WaitOne(wait_msec))
                {
                    DebugOutWriteLine("[ERROR] Detect timeout.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                SerialUtilityLog.ExceptionProc("SendAndWait", ex);
                return false;
            }
            finally
            {
                // Disposed and cleared after every call, so between commands DataReceived sees
                // RespWait as null.
                if (RespWait != null)
                {
                    RespWait.Dispose();
                    RespWait = null;
                }
            }
            return true;
        }

        /// <summary>
        /// Called on the serial port's event thread for each port it is attached to.
        /// </summary>
        public abstract void DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e);

        /// <summary>
        /// ComSearcher calls this with an open port that is closed right after it returns; true
        /// marks the port as the wanted device.
        /// </summary>
        public abstract bool StartCommunicate(SafeSerialPort com);

    }
}
