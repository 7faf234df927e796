/*
 * Checks for and installs a newer version of the application, doing all the work in the
 * constructor. It first reads the update server address and proxy from the current user's
 * registry. It then posts a request to that server, keeps the highest version among the package
 * names returned, and compares it with the version of an installed Windows Installer product. If
 * the offered version is newer or the product is absent, it downloads the package into a per-user
 * cache, waits until plugin jobs and Windows Installer are idle, hides the tray icon, starts a
 * separate updater process and closes the application. Failures along the way are logged and end
 * the attempt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Welletec.AU.ControlCenter
{
    public class SelfUpdate
    {
        ///<summary>
        ///Имя файла обновления
        ///</summary>
        public string UpdateFileName
        {
            get;
            set;
        }
        ///<summary>
        ///Настройки прокси-сервера
        ///</summary>
        public WebProxy Proxy
        {
            get;
            set;
        }
        ///<summary>
        ///Признак использования прокси-сервера
        ///</summary>
        public bool UseProxy
        {
            get;
            set;
        }
        ///<summary>
        ///Адрес сервера обновлений
        ///</summary>
        public string ServerAddress
        {
            get;
            set;
        }

        ///<summary>
        ///Идентификатор агента на сервере обновлений
        ///</summary>
        public string AgentID
        {
            get;
            set;
        } = "";

        /// <summary>
        /// Logged User Name
        /// </summary>
        public string LoggedUserName
        {
            get;
            set;
        }

        /// <summary>
        /// Logged User Domain
        /// </summary>
        public string LoggedUserDomain
        {
            get;
            set;
        }


        /// <summary>
        /// Runs the whole update check synchronously on the thread that creates the instance, so
        /// construction can block while waiting for plugins, and it ends the application once the
        /// updater starts.
        /// </summary>
        public SelfUpdate()
        {
            try
            {
                // Must come first because it fills ServerAddress and Proxy, which GetUpdate and
                // the download URL use. If no settings are found, ServerAddress stays null, and
                // the request in GetUpdate fails and is logged.
                GetConnectionOptions();

                // Empty when the server offered nothing or when the request failed before a reply
                // was read.
                string update = GetUpdate();
                if (!String.IsNullOrEmpty(update))
                {
                    // The version comes from the file name after its first nine characters,
                    // without the extension. For example, nine prefix characters followed by
                    // 2.1.0.5.msi yield version 2.1.0.5. A name that does not parse throws, and
                    // the outer handler catches it.
                    var updateVersion = new Version(
                        Path.GetFileNameWithoutExtension(update.Substring(9)));

                    // Looks up the installed product by a fixed Windows Installer product code to
                    // learn its current version.
                    var AU = new Microsoft.Deployment.WindowsInstaller.ProductInstallation("{FC583EB2-FFB0-4A8F-B9F5-0E9BF3546DD3}");

                    // Goes ahead when the product is not installed or its version is lower. An
                    // equal or higher installed version skips the update.
                    if (!AU.IsInstalled || AU.ProductVersion < updateVersion)
                    {

                        NLog.LogManager.GetCurrentClassLogger().Info($"Найдена новая версия {update}");

                        // Downloaded packages are kept under the user's local application data
                        // folder, so GetPatch can reuse a complete earlier download.
                        DirectoryInfo UpdatesDirectoryCache = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welletec.AU.UpdatesCache", "Updates"));

                        if (!UpdatesDirectoryCache.Exists)
                            UpdatesDirectoryCache.Create();

                        FileInfo localPatch = new FileInfo(Path.Combine(UpdatesDirectoryCache.FullName, update));

                        // The root gets exactly one trailing separator, so the prefix test cannot
                        // match a sibling folder whose name merely starts with the same text.
                        string cacheRoot = UpdatesDirectoryCache.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        // The server-supplied name is combined with the cache path. If it resolves
                        // outside the cache folder, for example through .. segments or an absolute
                        // path, the update is abandoned.
                        if (!localPatch.FullName.StartsWith(cacheRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            NLog.LogManager.GetCurrentClassLogger().Error($"Недопустимое имя файла обновления {update}");
                            return;
                        }

                        // The package URL is the server address plus a fixed storage path plus the
                        // offered file name. Nothing further happens unless the download
                        // completes.
                        if (GetPatch(this.ServerAddress + "/patchstorage/welletec.cc.updates/" + update, localPatch))
                        {
                            NLog.LogManager.GetCurrentClassLogger().Info($"Начинается обновление до версии {updateVersion}");

                            //Дожидаемся окончания установки плагинов и самого себя.
                            NLog.LogManager.GetCurrentClassLogger().Info("Ожидаем окончания работающих заданий");
                            try
                            {
                                // Each check runs on a pool thread while the caller blocks on
                                // Result. The update is postponed when the plugin wait reports
                                // failure, or when Windows Installer is still running after
                                // plugins are done. The second check is skipped if the first
                                // already postpones.
                                if (Task.Run(() => !PluginConnector.PluginMutex.WaitForPluginsToFinish()).Result
                                    || Task.Run(() => PluginConnector.PluginMutex.IsWindowsInstallerRunning()).Result)
                                {
                                    NLog.LogManager.GetCurrentClassLogger().Warn("В течение 15 минут задания не закончились. Обновление отложено.");
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                NLog.LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                                return;
                            }

                            try
                            {
                                // The tray icon is hidden only when a main window exists. A
                                // failure to hide it is logged and does not stop the update.
                                if (App.Current.MainWindow != null)
                                {
                                    try
                                    {
                                        MainWindow.NotifyIconManager.SetIconVisibility(false, MainWindow.NotifyIconManager.NotifyIcon);
                                    }
                                    catch (Exception ex)
                                    {
                                        NLog.LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                                    }
                                }
                                // The updater receives the quoted package path after /update, and
                                // the true flag asks StartUpdater to close this application
                                // afterwards.
                                StartUpdater("/update \"" + localPatch.FullName + "\"", true);
                            }
                            catch (Exception ex)
                            {
                                NLog.LogManager.GetCurrentClassLogger().Error(ex.Message);
                                NLog.LogManager.GetCurrentClassLogger().Error("Подробности в журнале \"" + localPatch.FullName + ".update.log\"");
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Запрос доступного обновления
        /// </summary>
        private string GetUpdate()
        {
            HttpWebRequest Request = null;
            WebResponse response = null;
            string responseFromServer = "";

            NLog.LogManager.GetCurrentClassLogger().Info("Запрос обновлений на " + this.ServerAddress);

            try
            {
                // The validation callback is static and process-wide. It is added just for this
                // request and removed in the finally block, and while attached it also applies to
                // any other HTTPS request in the process.
                ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
                Request = (HttpWebRequest)WebRequest.Create(this.ServerAddress);
                Request.Method = "POST";
                Request.Proxy = this.Proxy;
                Request.ContentType = "application/x-www-form-urlencoded";
                Request.UserAgent = $"WelletecServices/{Assembly.GetEntryAssembly().GetName().Version.ToString()}";

                using (StreamWriter streamWriter = new StreamWriter(Request.GetRequestStream()))
                {
                    // The form body joins the agent ID field and the GetSelfUpdate operation with
                    // an ampersand.
                    streamWriter.Write("AgentID=" + this.AgentID + "&");
                    streamWriter.Write("Operation=GetSelfUpdate");
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                response = Request.GetResponse();

                using (Stream dataStream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(dataStream))
                    {
                        responseFromServer = reader.ReadToEnd();
                        //В ответе сервера могут быть перечислены список доступных обновлений,
                        //поэтому выбираем последни обновление                   
                        if (String.IsNullOrEmpty(responseFromServer))
                            return "";

                        var biggest = new Version("0.0.0.0");
                        string filename = "";
                        // The first character of the reply is dropped and the rest is split on
                        // asterisks, each piece being a package name. Versions are parsed as in
                        // the constructor. Given names ending in 1.2.0.0.msi and 1.10.0.0.msi, the
                        // second wins because Version compares numerically, not as text.
                        responseFromServer.Substring(1).Split('*').ToList().ForEach(msi =>
                        {
                            if (new Version(Path.GetFileNameWithoutExtension(msi.Substring(9))) > biggest)
                            {
                                biggest = new Version(Path.GetFileNameWithoutExtension(msi.Substring(9)));
                                filename = msi;
                            }
                        });
                        responseFromServer = filename;
                    }
                }
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex.Message);
            }
            finally
            {
                // Aborting the request and closing the response release the connection whether or
                // not reading succeeded.
                Request?.Abort();
                response?.Close();
                ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
            }
            return responseFromServer;
        }

        /// <summary>
        /// Downloads PatchURI into PatchLocal and returns true only when the file is complete. That
        /// means either its size matches the reply's length, or the reply gave no length and the
        /// stream ended. Errors are logged and give false.
        /// </summary>
        private bool GetPatch(string PatchURI, FileInfo PatchLocal)
        {
            WebResponse response = null;
            bool result = false;

            try
            {
                ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(PatchURI);
                Request.Method = "GET";
                Request.Proxy = this.Proxy;
                Request.ContentType = "application/x-www-form-urlencoded";
                Request.UserAgent = $"WelletecServices/{Assembly.GetEntryAssembly().GetName().Version.ToString()}";
                response = Request.GetResponse();

                using (Stream dataStream = response.GetResponseStream())
                {
                    // A cached file whose length equals the advertised length counts as already
                    // downloaded. This early return still runs the finally block that closes the
                    // response.
                    if (PatchLocal.Exists && response.ContentLength == PatchLocal.Length)
                        return true;

                    // The buffer holds the whole reply when it is under 10,240,000 bytes;
                    // otherwise, or when the length is unknown (-1), it is 10,240,000 bytes. A
                    // 3,000,000-byte reply gets a 3,000,000-byte buffer, and a 50,000,000-byte
                    // reply is read in 10,240,000-byte pieces.
                    byte[] buffWithData = new byte[response.ContentLength >= 0 && response.ContentLength < 10240000 ? response.ContentLength : 10240000];
                    long alreadyLoadedData = 0;
                    int count = buffWithData.Length;

                    try
                    {
                        // FileMode.Create truncates any older partial or differently sized file at
                        // this path.
                        using (FileStream fileStream = new FileStream(PatchLocal.FullName, FileMode.Create))
                        {
                            // A chunked reply has no length (-1) and is read to its end.
                            while (response.ContentLength < 0 || alreadyLoadedData < response.ContentLength)
                            {
                                int loadBuffSize = dataStream.Read(buffWithData, 0, count);
                                // A zero-length read means the stream ended. For a known length
                                // the loop may then stop short, and the check below reports that
                                // as failure.
                                if (loadBuffSize == 0)
                                    break;
                                fileStream.Write(buffWithData, 0, loadBuffSize);
                                alreadyLoadedData += loadBuffSize;
                            }
                        }
                        result = response.ContentLength < 0 || alreadyLoadedData == response.ContentLength;
                    }
                    catch (Exception ex2)
                    {
                        NLog.LogManager.GetCurrentClassLogger().Error(ex2.Message + ex2.StackTrace);
                    }
                }
            }
            catch (Exception ex1)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex1.Message + ex1.StackTrace);
            }
            finally
            {
                response?.Close();
                ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
            }

            return result;
        }

        /// <summary>
        /// Accepts a server certificate only when the platform reported no chain, name or
        /// availability errors.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Получение настроек из реестра
        /// </summary>
        private void GetConnectionOptions()
        {
            Microsoft.Win32.RegistryKey serviceRegistryKey = null;

            try
            {
                // Settings live under the current user's hive, so each Windows user has separate
                // update settings.
                serviceRegistryKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default).OpenSubKey(@"SOFTWARE\WELLETEC\Welletec.Services");
                if (serviceRegistryKey != null)
                {
                    GetSettings(serviceRegistryKey);
                    NLog.LogManager.GetCurrentClassLogger().Info("Найдены настройки сервера обновлений: " + this.ServerAddress + " : " + ((this.UseProxy) ? "с использованием прокси" : ""));
                }
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
            }
            // Only a missing settings key reaches this message. An exception thrown after the key
            // was opened is logged by the catch block instead.
            if (serviceRegistryKey == null)
                NLog.LogManager.GetCurrentClassLogger().Error("В реестре не найдена информация о подключении к серверу обновлений.");
        }

        private void GetSettings(Microsoft.Win32.RegistryKey AURegistryKey)
        {
            // If the AU subkey is absent, OpenSubKey returns null and the next line throws, which
            // GetConnectionOptions catches and logs. When the value is missing, ServerAddress
            // falls back to a built-in address.
            Microsoft.Win32.RegistryKey AUSubKey = AURegistryKey.OpenSubKey("AU");
            this.ServerAddress = AUSubKey.GetValue("ServerAddress", "https://update.vendor.example").ToString();
            // UseProxy is read from the parent key, not the AU subkey, and a missing value
            // converts to false.
            this.UseProxy = Convert.ToBoolean(AURegistryKey.GetValue("UseProxy"));
            this.Proxy = PluginConnector.ProxySettings.GetSettings(this.UseProxy, AURegistryKey);
        }


        private WebProxy SetProxySettings(Microsoft.Win32.RegistryKey RootAURegistryKey)
        {
            if (!this.UseProxy)
                return null;

            WebProxy result = WebProxy.GetDefaultProxy();

            Microsoft.Win32.RegistryKey proxySettingsRegistryKey = RootAURegistryKey.OpenSubKey("Proxy");

            bool IsUseGlobalSettings = Convert.ToBoolean(proxySettingsRegistryKey.GetValue("IsUseGlobalSettings", "False"));
            string Address = proxySettingsRegistryKey.GetValue("Address", "").ToString();
            int Port = Convert.ToInt32(proxySettingsRegistryKey.GetValue("Port", "0"));
            bool IsUseCredentials = Convert.ToBoolean(proxySettingsRegistryKey.GetValue("IsUseCredentials", "False"));
            
            if (IsUseGlobalSettings)
                return result;
            

            result = new WebProxy(new UriBuilder("http", Address, Port).Uri);

            if (IsUseCredentials)
            {
                string UserName = proxySettingsRegistryKey.GetValue("UserName", "").ToString();
                string Password = "";
                try
                {
                    // The stored password is passed through DPAPI.Decrypt. If that throws, the
                    // error is logged and the credential is built with an empty password.
                    Password = DPAPI.Decrypt(proxySettingsRegistryKey.GetValue("Password", "").ToString());
                }
                catch (Exception ex)
                {
                    NLog.LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                }
                result.Credentials = new NetworkCredential(UserName, Password);
            }

            return result;
        }

        /// <summary>
        /// Starts the updater that sits beside this assembly, hidden and with the given arguments,
        /// and optionally closes the application.
        /// </summary>
        private void StartUpdater(string arguments, bool initiateShutdown)
        {
            NLog.LogManager.GetCurrentClassLogger().Info($"Запуск Welletec.AU.Updater.exe с аргументами \"{arguments}\". " +
                $"Приложение Welletec.AU.ControlCenter.exe {(initiateShutdown ? "" : "не")} будет завершено.");

            // While Windows Installer is installing, nothing is started and the application is not
            // closed, even when a shutdown was requested.
            if (PluginConnector.PluginMutex.IsWindowsInstallerRunning())
            {
                NLog.LogManager.GetCurrentClassLogger().Info("Обнаружен Windows Installer в режиме установки. Запуск Welletec.AU.Updater.exe отменен.");
                return;
            }

            // Disposing the Process object only frees this side's handle; the updater keeps
            // running after this method returns.
            using (var proc = new Process())
            {
                proc.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Welletec.AU.Updater.exe");
                proc.StartInfo.Arguments = arguments;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
            }

            if (initiateShutdown)
            {
                NLog.LogManager.GetCurrentClassLogger().Info("Запущено завершение Welletec.AU.ControlCenter.exe.");

                // Invoke runs App.CloseApp on the UI thread and waits until it has run, since this
                // code may be called from another thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    App.CloseApp();
                });
            }
        }
    }

}
