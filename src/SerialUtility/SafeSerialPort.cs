/*
 * Extends SerialPort so that a port opened through its Open keeps its BaseStream, which lets
 * Dispose close that stream after the port itself was closed. Open hides rather than overrides
 * SerialPort.Open, so the stream is saved only when Open is called through a SafeSerialPort
 * reference.
 */
using System;
using System.IO.Ports;

namespace SerialUtility
{
    /// <summary>
    /// 安全に使用できないSerialPortを補ったクラスです (未完成：Disposeをオーバーライドしています)
    /// </summary>
    public class SafeSerialPort : SerialPort
    {
        // Userが.Open()したかどうか
        protected bool _userOpen;

        // 安全にDisposeしたいけど、Closeで参照できなくなるので予備退避用ストリーム
        protected System.IO.Stream _safeBaseStream;

        public SafeSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) : base(portName, baudRate, parity, dataBits, stopBits)
	    {

	    }

        public new void Open()
        {
            base.Open();
            _userOpen = true;
            _safeBaseStream = this.BaseStream;
        }

        /// <summary>
        /// The saved stream is closed only when the port was opened here and is no longer open, and
        /// only on an explicit Dispose. An UnauthorizedAccessException is logged, while any other
        /// exception propagates.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // ユーザが開いたポートが閉じられている場合は、退避したストリームも閉じる
            if (_userOpen && !this.IsOpen)
            {
                try
                {
                    _userOpen = false;
                    if (disposing)
                    {
                        _safeBaseStream.Close();
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    SerialUtilityLog.ExceptionProc("Dispose", e);
                }
            }
            base.Dispose(disposing);
        }
    }
}
