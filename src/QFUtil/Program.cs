/*
 * Starts the Windows Forms application on an STA thread with visual styles enabled and runs
 * frmMain as its main window.
 */
using System;
using System.Windows.Forms;

namespace QFUtil
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }
}
