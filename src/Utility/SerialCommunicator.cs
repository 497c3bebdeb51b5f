using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Utility
{
    /// <summary>
    /// Serial line to the board. SerialPort raises no DataReceived under Mono, so a reader thread
    /// gathers what arrives; GetReceived hands out what came since the last call.
    /// </summary>
    public class SerialCommunicator : IDisposable
    {
        private const int BAUDRATE = 115200;
        private const int READ_TIMEOUT = 100; /* msec. */
        private const int REPLY_TIMEOUT = 3000; /* msec. */

        private SerialPort _port = null;
        private Thread _reader = null;
        private volatile bool _stop_req = false;
        private readonly StringBuilder _received = new StringBuilder();

        /// <summary>
        /// Opens the port and starts reading; throws when the port cannot be opened.
        /// </summary>
        public void Connect(string port_name)
        {
            _port = new SerialPort(port_name, BAUDRATE, Parity.None, 8, StopBits.One);
            _port.ReadTimeout = READ_TIMEOUT;
            _port.Open();
            _reader = new Thread(this.ReadProc) { IsBackground = true };
            _reader.Start();
        }

        private void ReadProc()
        {
            byte[] buffer = new byte[1024];
            while (!_stop_req)
            {
                try
                {
                    int count = _port.Read(buffer, 0, buffer.Length);
                    if (count == 0)
                    {
                        // The line has hung up: the board is gone.
                        return;
                    }
                    lock (_received)
                    {
                        _received.Append(_port.Encoding.GetString(buffer, 0, count));
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (Exception ex)
                {
                    Output.ExceptionLog(nameof(ReadProc), ex);
                    return;
                }
            }
        }

        /// <summary>
        /// True when something has arrived since the last GetReceived.
        /// </summary>
        public bool CheckReceived()
        {
            lock (_received)
            {
                return _received.Length > 0;
            }
        }

        public string GetReceived()
        {
            lock (_received)
            {
                string received = _received.ToString();
                _received.Clear();
                return received;
            }
        }

        public void Send(string cmd)
        {
            _port.Write(cmd);
        }

        /// <summary>
        /// Sends cmd and waits up to REPLY_TIMEOUT for a whole reply line, which lands in res
        /// with whatever was still unread. False when no line ended in time.
        /// </summary>
        public bool SendReceive(string cmd, ref string res)
        {
            this.Send(cmd);
            res = string.Empty;
            DateTime limit = DateTime.Now.AddMilliseconds(REPLY_TIMEOUT);
            while (!res.Contains("\n"))
            {
                if (DateTime.Now > limit)
                {
                    return false;
                }
                Thread.Sleep(READ_TIMEOUT);
                res += this.GetReceived();
            }
            return true;
        }

        public void Dispose()
        {
            _stop_req = true;
            _reader?.Join();
            _port?.Dispose();
        }
    }
}
