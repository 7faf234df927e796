/*
 * Handles startup and shutdown for a WPF tray application that allows one instance per Windows
 * user. At startup it uses WMI to count processes with the same name owned by the current user. If
 * another one is running, it signals it through the PipeStreamer client and exits. Otherwise it
 * starts two pipe server threads, reads the admin role, and for admins restores the per-user
 * auto-update flag that drives a ten-minute self-update timer. It then reconnects mapped network
 * drives, hooks the shared toast queue, creates the plugin manager and registers plugin subfolders
 * for assembly resolution. Queue events show a balloon tip, and CloseApp tears everything down and
 * ends the process.
 */
using Welletec.AU.ControlCenter.Launcher;
using Welletec.AU.ControlCenter.ViewModel;
using Welletec.AU.PluginConnector;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Task = System.Threading.Tasks.Task;

namespace Welletec.AU.ControlCenter
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application, INotifyPropertyChanged
    {
        /// <summary>
        /// The per-user key under HKCU is created if missing when the App instance is built, and it
        /// stays open for the whole run; only the AutoUpdateOn value is read and written through
        /// it.
        /// </summary>
        RegistryKey ServiceRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default).CreateSubKey(@"SOFTWARE\WELLETEC\Welletec.Services\AU");

        /// <summary>
        /// This is scratch state shared by GetExceptionMessages and GetInnerException: the first
        /// resets it, then the second appends to it, so the two must run in that order.
        /// </summary>
        private List<string> exceptionmessages = new List<string>();

        /// <summary>
        /// Set once in Application_Startup; if it stays false, SelfUpdateTimer is never created.
        /// </summary>
        public static bool UserIsAdmin = false;
        #region Свойства
        public event PropertyChangedEventHandler PropertyChanged;
        public DispatcherTimer SelfUpdateTimer { get; set; }
        /// <summary>
        /// This static queue is created lazily by InitializeNotificationQueue. Its Enqueued and
        /// Dequeued events both lead to ShowNotificationMessage.
        /// </summary>
        public static ToastNotificationQueue<ToastNotificationObject> NotificationQueue;
        private bool isautoupdateon = false;
        /// <summary>
        /// The setter saves "True" or "False" to the registry and starts or stops the timer through
        /// SetTimer. That timer must exist first, so this property is only assigned inside the
        /// admin branch of startup.
        /// </summary>
        public bool IsAutoUpdateOn 
        { 
            get => isautoupdateon; 
            set 
            {
                isautoupdateon = value;
                ServiceRegistryKey.SetValue("AutoUpdateOn", value.ToString());
                SetTimer(value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsAutoUpdateOn"));
            }
        }

        public static UIPluginManager PluginManager;
        public static LauncherWindow LWindow;
        #endregion

        #region События
        /// <summary>
        /// base.OnStartup runs before the custom startup logic.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Application_Startup(this, e);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            //Если запущен, то закрываемся
            if (IsAnotherConsoleRunning())
            {
                try
                {
                    // This notifies the instance that is already running. Any pipe error is
                    // swallowed, and the finally block's CloseApp ends this process through
                    // Environment.Exit in every case.
                    PipeStreamer.PipeClient();
                    LogManager.GetCurrentClassLogger().Warn("Запущен еще один экземпляр приложения");
                }
                catch { }
                finally { CloseApp(); }

            }
            else
            {
                //Запуск основного окна
                this.StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
                // Two pipe servers run on separate threads, one for each value of the PipeServer
                // flag. IsBackground is not set, so both are foreground threads.
                var PipeThread = new Thread(() => PipeStreamer.PipeServer(true));
                PipeThread.Start();
                var OldNamingPipeThread = new Thread(() => PipeStreamer.PipeServer(false));
                OldNamingPipeThread.Start();
                try
                {
                    // Software rendering is set for the whole process before the main window loads
                    // through StartupUri.
                    RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                    WindowsIdentity identity = WindowsIdentity.GetCurrent();
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    // If the role query throws, UserIsAdmin stays false and self-update is
                    // skipped.
                    UserIsAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch (Exception ex)
                {
                    LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                }
                //Если запущен от имени администратора, то можно обновляться
                if (UserIsAdmin)
                {

                    // The timer must be created before IsAutoUpdateOn is assigned below, because
                    // the setter starts or stops it.
                    SelfUpdateTimer = new DispatcherTimer();
                    SelfUpdateTimer.Interval = TimeSpan.FromMinutes(10);
                    SelfUpdateTimer.Tick += SelfUpdateTimer_Elapsed;

                    // A missing value defaults to on, and the setter writes "True" back to the
                    // registry.
                    if (ServiceRegistryKey.GetValue("AutoUpdateOn") == null) { IsAutoUpdateOn = true; } else
                    {
                        bool restored = false;
                        // bool.TryParse ignores case, so "false" restores off. An unparseable
                        // value such as "yes" leaves the field false without calling the setter,
                        // so the timer is never started and the stored value stays unchanged.
                        if (bool.TryParse(ServiceRegistryKey.GetValue("AutoUpdateOn").ToString(), out restored)) { IsAutoUpdateOn = restored; }
                    }
                    if (IsAutoUpdateOn)
                    {
                        // This runs the same SelfUpdate construction that each timer tick
                        // performs, once right away, without waiting for the first ten-minute
                        // tick.
                        new SelfUpdate();
                    }
                }
                CheckMappedDrives();
                InitializeNotificationQueue();
                PluginManager = new UIPluginManager();
                // Only the immediate subfolders of the Plugins folder next to the executing
                // assembly are added to ProbePaths. Deeper folders are not searched.
                var plgdir = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Plugins"));
                if (plgdir.Exists)
                {
                    foreach (var dir in plgdir.GetDirectories())
                    {
                        ProbePaths.Add(dir.FullName);
                    }
                }
                // The handler is registered only after ProbePaths is filled.
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            }
        }
        /// <summary>
        /// Unsubscribes both handlers. InitializeNotificationQueue subscribes again on every call,
        /// so calling it twice without this in between doubles every toast.
        /// </summary>
        public void DeinitializeNotificationQueue()
        {
            NotificationQueue.Enqueued -= NotificationQueue_Enqueued;
            NotificationQueue.Dequeued -= NotificationQueue_Dequeued;
        }
        public void InitializeNotificationQueue()
        {
            if (NotificationQueue == null)
            {
                NotificationQueue = new ToastNotificationQueue<ToastNotificationObject>();
            }
            NotificationQueue.Enqueued += NotificationQueue_Enqueued;
            NotificationQueue.Dequeued += NotificationQueue_Dequeued;
        }
        private void SelfUpdateTimer_Elapsed(object sender, EventArgs e)
        {
            new SelfUpdate();
        }

        public static string CurrentPluginID;
        private static List<string> ProbePaths = new List<string>();

        /// <summary>
        /// The simple name gets ".dll" appended unless it already ends with that (case-sensitive),
        /// so "Foo.Core" becomes "Foo.Core.dll". If that file exists relative to the working
        /// directory, null is returned and default probing decides. Otherwise probe folders are
        /// tried in order: the first file that loads wins, load errors move on to the next folder,
        /// and null means not found.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var assemblyName = new AssemblyName(args.Name).Name;
            if (!File.Exists(assemblyName + (!assemblyName.EndsWith(".dll") ? ".dll" : "")))
            {
                foreach (var path in ProbePaths)
                {
                    string assemblyPath = Path.Combine(path, assemblyName + (!assemblyName.EndsWith(".dll") ? ".dll" : ""));
                    if (File.Exists(assemblyPath))
                    {
                        try
                        {
                            return Assembly.LoadFile(assemblyPath);
                        }
                        catch { }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Проверка на то, запущен ли уже процесс
        /// </summary>
        /// <returns></returns>
        private bool IsAnotherConsoleRunning()
        {
            //current user
            int count = 0;
            // The count includes this process itself, so a result above one means another copy
            // exists for the same user and domain.
            Process.GetProcessesByName("Welletec.AU.ControlCenter").ToList().ForEach(p =>
            {
                var processSearcher = String.Format("Select * From Win32_Process Where ProcessID = {0}", p.Id);
                using var processSearcherObject = new ManagementObjectSearcher(processSearcher);
                using var processCollection = processSearcherObject.Get();

                foreach (ManagementObject obj in processCollection)
                {
                    string[] argList = new string[] { string.Empty, string.Empty };
                    // GetOwner fills argList with the user and then the domain. A nonzero return
                    // means failure, and that process is not counted.
                    int returnVal = Convert.ToInt32(obj.InvokeMethod("GetOwner", argList));
                    if (returnVal == 0)
                    {
                        if (argList[0].Equals(Environment.UserName, StringComparison.InvariantCultureIgnoreCase) &&
                             argList[1].Equals(Environment.UserDomainName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            count++;
                        }
                    }
                }
            });
            return count > 1;
        }

        /// <summary>
        /// The outer exception gives its message plus stack trace, and each inner exception adds
        /// only its message, with every entry on its own "- " line. For example, one inner
        /// exception yields "- outerMsgTrace\n- innerMsg\n".
        /// </summary>
        private string GetExceptionMessages(Exception ex)
        {
            string messages = "";
            exceptionmessages = new List<string>();
            exceptionmessages.Add(ex.Message + ex.StackTrace);
            GetInnerException(ex);
            exceptionmessages.ForEach(m => { messages += "- " + m + "\n"; });
            return (messages);
        }

        private void GetInnerException(Exception ex)
        {
            if (ex.InnerException != null)
            {
                exceptionmessages.Add(ex.InnerException.Message);
                GetInnerException(ex.InnerException);
            }
        }
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogManager.GetCurrentClassLogger().Error(GetExceptionMessages(e.Exception));
            // Marking the exception handled keeps the dispatcher running after logging instead of
            // ending the application.
            e.Handled = true;
        }
        /// <summary>
        /// Старт/стоп таймера
        /// </summary>
        /// <param name="On"></param>
        private void SetTimer(bool On)
        {
            if (On )
            {
                SelfUpdateTimer.Start();
            }
            else
            {
                SelfUpdateTimer.Stop();
            }
            
        }
        private void Application_Exit(object sender, ExitEventArgs e)
        {

            CloseApp();

        }
        /// <summary>
        /// Открыть toast, если есть сообщение в очереди
        /// </summary>
        private void NotificationQueue_Enqueued(object sender, EventArgs e)
        {
            // A toast is shown only when the queue is not empty.
            if (NotificationQueue.Count > 0)
            {
                ShowNotificationMessage(sender, e);
            }
            else
            {
            }
        }
        /// <summary>
        /// Открыть toast с очередным сообщением
        /// </summary>
        private void NotificationQueue_Dequeued(object sender, EventArgs e)
        {
            ShowNotificationMessage(sender, e);
        }
        /// <summary>
        /// TryPeek reads the head entry without removing it. CurrentPluginID is taken from that
        /// entry.
        /// </summary>
        private void ShowNotificationMessage(object sender, EventArgs e)
        {
            try
            {
                var SenderQueue = sender as ToastNotificationQueue<ToastNotificationObject>;
                ToastNotificationObject notification = null;
                if (SenderQueue.TryPeek(out notification))
                {
                    var args = notification.Args; //последнее сообщение, которое ушло
                    CurrentPluginID = args.PluginID;
                    var icon = System.Windows.Forms.ToolTipIcon.Info;
                    // If reading args.Type throws, the Info icon is kept.
                    try
                    {
                        icon = args.Type;

                    }
                    catch { };

                    CancellationTokenSource tokenSource = new CancellationTokenSource();
                    CancellationToken ct = tokenSource.Token;

                    //пока не откроется окно и не появится уведомление, нельзя переходить дальше
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            // Seconds is only the seconds part of the TimeSpan, so 90 seconds
                            // passes 30.
                            Welletec.AU.ControlCenter.MainWindow.NotifyIconManager.NotifyIcon.ShowBalloonTip(args.ExpirationTime.Seconds, args.Title, args.Message, icon);
                        }
                        catch (Exception ex)
                        {
                            LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                            LogManager.GetCurrentClassLogger().Info("Очистка очереди сообщений");
                            NotificationQueue.ClearQueue();
                            tokenSource.Cancel();
                        }
                        
                    }), System.Windows.Threading.DispatcherPriority.Normal, ct);
                    if (ct.IsCancellationRequested) return;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Welletec.AU.ControlCenter.MainWindow.NotifyIconManager.NotifyIcon.Icon = Welletec.AU.ControlCenter.Properties.Resources.AUNotify;
                        LogManager.GetCurrentClassLogger().Info("Значок иконки обновлен");
                    }));
                    // Every active plugin whose PluginID matches the notification gets
                    // NewNotification set.
                    PluginManager.GetActivePlugins().ForEach(p =>
                    {

                        if (p.PluginID.Equals(args.PluginID))
                        {
                            p.NewNotification = true;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Null-conditionals let this run even from the second-instance path, before PluginManager
        /// or the tray icon exist. Plugins are terminated first and the tray icon is disposed, then
        /// the window is closed and Shutdown is requested. Environment.Exit(0) then ends the
        /// process, including the pipe threads.
        /// </summary>
        public static void CloseApp()
        {
            LogManager.GetCurrentClassLogger().Info("Идет очистка ресурсов приложения");
            //завершаем все плагины
            PluginManager?.Plugins?.ToList().ForEach(c =>
            {
                (c.Plugin?.UC as IPlugin)?.Terminate();
            });
            //отключаем значок в трее
            Welletec.AU.ControlCenter.MainWindow.NotifyIconManager?.Dispose();

            LogManager.GetCurrentClassLogger().Info("Идет закрытие приложения");
            //закрываем приложение
            App.Current?.MainWindow?.Close();
            Application.Current?.Shutdown();
            LogManager.GetCurrentClassLogger().Info("Приложение закрыто");
            //убиваем процесс
            Environment.Exit(0);

        }

        private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            LogManager.GetCurrentClassLogger().Info($"Идет завершение сессии, причина: {e.ReasonSessionEnding}");
            // CloseApp already ends the process, so the Environment.Exit after it is not reached
            // on that path.
            CloseApp();
            Environment.Exit(0);
        }
        #endregion

        /// <summary>
        /// Each single-letter subkey of HKCU\Network that has a RemotePath is reconnected with "net
        /// use". For example, key "Z" with \\server\share runs: use Z: "\\server\share". Quotes are
        /// stripped from the path, and the started process is not awaited. Errors are logged at
        /// Info level only.
        /// </summary>
        private void CheckMappedDrives()
        {
            try
            {
                using var ndroot = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default).OpenSubKey("Network");
                if (ndroot != null)
                {
                    ndroot.GetSubKeyNames().ToList().ForEach(ndname =>
                    {
                        using var registry = ndroot.OpenSubKey(ndname);
                        string path = registry.GetValue("RemotePath", null)?.ToString();
                        if (!string.IsNullOrEmpty(path) && ndname.Length == 1 && char.IsLetter(ndname[0]))
                            Process.Start("net.exe", $"use {ndname}: \"{path.Replace("\"", "")}\"");
                    });
                }

            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Info("Ошибка подключения сетевых дисков: " + e.Message);
            }
        }
    }
}
