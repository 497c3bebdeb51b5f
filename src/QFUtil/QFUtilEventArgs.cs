/*
 * Carries what wizard pages send the main window through events: a new title with its colours,
 * whether the Next and Exit buttons are enabled, and a cancellable notice before the shown page
 * changes.
 */
using System;
using System.ComponentModel;
using System.Drawing;

namespace QFUtil
{
    /// <summary>
    /// タイトルメッセージの更新内容
    /// </summary>
    public class SetMainTitleMessageEventArgs : EventArgs
    {
        public string Title { get; }
        public Color Foreground { get; }
        public Color Background { get; }

        /// <summary>
        /// The values are fixed when the instance is built, so handlers can only read them and each
        /// change needs a new instance.
        /// </summary>
        public SetMainTitleMessageEventArgs(string title, Color foreground, Color background)
        {
            this.Title = title;
            this.Foreground = foreground;
            this.Background = background;
        }
    }

    /// <summary>
    /// 次へ／終了ボタンの使用可否
    /// </summary>
    public class SetMainButtonEnableEventArgs : EventArgs
    {
        public bool NextEnabled { get; }
        public bool ExitEnabled { get; }

        public SetMainButtonEnableEventArgs(bool next_enabled, bool exit_enabled)
        {
            this.NextEnabled = next_enabled;
            this.ExitEnabled = exit_enabled;
        }
    }

    /// <summary>
    /// 表示が切替わる前の確認 (Cancel で切替えを止める)
    /// </summary>
    public class BeforeChangingEventArgs : CancelEventArgs
    {
    }
}
