using System;
using System.Net;
using Microsoft.Win32;

namespace Welletec.AU.PluginConnector
{
    /// <summary>
    /// The user's proxy for the suite's web requests: the UseProxy switch in
    /// HKCU\SOFTWARE\WELLETEC\Welletec.Services and the settings in its Proxy subkey, as the
    /// ControlCenter's proxy page writes them.
    /// </summary>
    public static class ProxySettings
    {
        /// <summary>
        /// The suite's key of the current user, opened writable and created when missing.
        /// </summary>
        public static RegistryKey DefaultProxyKey =>
            RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default).CreateSubKey(@"SOFTWARE\WELLETEC\Welletec.Services", true);

        /// <summary>
        /// The proxy to use, or null without a proxy. With IsUseGlobalSettings it is the system's
        /// proxy; else Address:Port, with UserName and the DPAPI-protected Password when
        /// IsUseCredentials is set.
        /// </summary>
        public static WebProxy GetSettings(bool UseProxy, RegistryKey ServiceKey)
        {
            if (!UseProxy)
                return null;

            using (RegistryKey ProxyKey = ServiceKey.OpenSubKey("Proxy"))
            {
                if (ProxyKey == null || Convert.ToBoolean(ProxyKey.GetValue("IsUseGlobalSettings", bool.FalseString)))
#pragma warning disable CS0618 // the system proxy as a WebProxy, the type every caller keeps
                    return WebProxy.GetDefaultProxy();
#pragma warning restore CS0618

                string Address = ProxyKey.GetValue("Address", "").ToString();
                int Port = Convert.ToInt32(ProxyKey.GetValue("Port", "0"));
                var Proxy = new WebProxy(new UriBuilder("http", Address, Port).Uri);

                if (Convert.ToBoolean(ProxyKey.GetValue("IsUseCredentials", bool.FalseString)))
                {
                    string Password = "";
                    try
                    {
                        Password = DPAPI.Decrypt(ProxyKey.GetValue("Password", "").ToString());
                    }
                    catch (Exception ex)
                    {
                        NLog.LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                    }
                    Proxy.Credentials = new NetworkCredential(ProxyKey.GetValue("UserName", "").ToString(), Password);
                }
                return Proxy;
            }
        }
    }
}
