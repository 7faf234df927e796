/*
 * Pairs a toast notification's arguments with the plugin object that raised it.
 */
using Welletec.AU.PluginConnector;

namespace Welletec.AU.ControlCenter
{
    public class ToastNotificationObject
    {
        public object PluginObject { get; set; }
        public ToastNotificationEventArgs Args { get; set; }
    }
}
