using System;
using System.Windows.Forms;

namespace Welletec.AU.PluginConnector
{
    /// <summary>
    /// Kinds of toast a plug-in raises; the values are those of the tray balloon icon.
    /// </summary>
    public enum ToastNotificationType
    {
        Information = ToolTipIcon.Info,
        Warning = ToolTipIcon.Warning,
        Error = ToolTipIcon.Error
    }

    /// <summary>
    /// A toast raised by a plug-in; the ControlCenter shows it as a tray balloon.
    /// </summary>
    public class ToastNotificationEventArgs : EventArgs
    {
        public string PluginID { get; }
        public string Title { get; }
        public string Message { get; }
        public TimeSpan ExpirationTime { get; }
        /// <summary>
        /// The balloon icon of the toast's kind.
        /// </summary>
        public ToolTipIcon Type { get; }

        public ToastNotificationEventArgs(string PluginID, string Title, string Message, TimeSpan ExpirationTime, ToastNotificationType Type)
        {
            this.PluginID = PluginID;
            this.Title = Title;
            this.Message = Message;
            this.ExpirationTime = ExpirationTime;
            this.Type = (ToolTipIcon)Type;
        }
    }
}
