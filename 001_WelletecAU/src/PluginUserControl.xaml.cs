/*
 * Exposes an update-checking plugin to a host through IPlugin as a WPF control. It carries display
 * metadata and command descriptions, binds its XAML to the object from
 * PluginUserControlViewModel.ViewModel, and routes host commands to that view model's
 * CheckUpdatesCommand. Terminate cancels downloads that are still running, and ShowMessage relays
 * notifications to the host as a toast event tagged with PluginID.
 */
using Welletec.AU.Models;
using Welletec.AU.PluginConnector;
using Welletec.AU.Properties;
using Welletec.AU.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using PatchInformationCollection = Welletec.AU.Models.PatchInformationCollection;

namespace Welletec.AU
{
    /// <summary>
    /// Логика взаимодействия для PluginUserControl.xaml
    /// </summary>
    public partial class PluginUserControl : UserControl, IPlugin
    {
        /// <summary>
        /// Casts DataContext on each access, so it is null if DataContext is cleared and throws
        /// InvalidCastException if another type is assigned.
        /// </summary>
        public PluginUserControlViewModel ViewModel => (PluginUserControlViewModel)DataContext;

        /// <inheritdoc />
        public event EventHandler<ToastNotificationEventArgs> OnShowToastNotification;

        /// <inheritdoc />
        public string DisplayName { get; set; } =
        #region Обновления
            "Обновления";
        #endregion

        /// <inheritdoc />
        public int DisplayIconCode { get; set; } =
        #region 0xE00B
            0xE00B;
        #endregion

        /// <inheritdoc />
        public string Description { get; set; } =
        #region Description
            "Обновления";
        #endregion

        /// <inheritdoc />
        public string PluginID { get; set; } =
        #region PluginID
            "AutoupdatePlugin";
        #endregion

        /// <inheritdoc />
        public string HelpLink { get; set; } =
        #region инструкция
            "update.html";
        #endregion

        /// <inheritdoc />
        public string UpdateCommandDescription { get; set; } = Properties.Resources.UpdateCommandDescription;

        /// <inheritdoc />
        public string ExpressPanelCommandDescription { get; set; } = Properties.Resources.ExpressPanelCommandDescription;

        /// <inheritdoc />
        public string Command1Description { get; set; } = Properties.Resources.Command1Description;

        /// <inheritdoc />
        public string Command2Description { get; set; } = Properties.Resources.Command2Description;

        /// <inheritdoc />
        public string Command3Description { get; set; } = Properties.Resources.Command3Description;

        /// <inheritdoc />
        public string Command4Description { get; set; } = Properties.Resources.Command4Description;

        /// <inheritdoc />
        public string Command5Description { get; set; } = Properties.Resources.Command5Description;

        /// <inheritdoc />
        public PluginUserControl()
        {
            InitializeComponent();
            // Set after InitializeComponent so the XAML bindings resolve against this view model;
            // Initialize, the commands and Terminate all depend on it.
            DataContext = PluginUserControlViewModel.ViewModel;
        }

        /// <inheritdoc />
        public void Initialize()
        {
            // Hands this control to the view model, so Initialize must run after construction.
            ViewModel.Initialize(this);
        }

        /// <inheritdoc />
        public void UpdateCommand()
        {
            // Runs the check-updates command with a null parameter.
            ViewModel.CheckUpdatesCommand.Execute(null);
        }

        /// <inheritdoc />
        public void ExpressPanelCommand()
        {
            // The express panel entry point does exactly the same as UpdateCommand.
            ViewModel.CheckUpdatesCommand.Execute(null);
        }

        /// <inheritdoc />
        public void Command1()
        {
        }

        /// <inheritdoc />
        public void Command2()
        {
        }

        /// <inheritdoc />
        public void Command3()
        {
        }

        /// <inheritdoc />
        public void Command4()
        {
        }

        /// <inheritdoc />
        public void Command5()
        {
        }

        /// <inheritdoc />
        public void Terminate()
        {
            // Walks every applicable patch, but cancels only those whose download is still
            // running; patches in any other state are left untouched.
            foreach (PatchTransformInformation patchTransformInformation in this.ViewModel.ApplicablePatches)
            {
                if (patchTransformInformation.OperationStatus == PatchInformationCollection.PatchOperationStatus.DownloadRunning)
                    patchTransformInformation.DownloadCancellationTokenSource.Cancel();
            }
        }

        /// <inheritdoc />
        UserControl IPlugin.GetPlugin()
        {
            // Explicit interface implementation, so the host gets the control itself as the visual
            // to display.
            return this;
        }

        /// <inheritdoc />
        public void ShowMessage(string Title, string Message, TimeSpan ExpansionTime, ToastNotificationType ToastType, bool ShowMessage)
        {
            // The parameter shares the method's name; when it is false the call does nothing.
            if (ShowMessage)
            {
                // No toast is raised if no handler is subscribed; PluginID tells the host which
                // plugin sent the message.
                this.OnShowToastNotification?.Invoke(this, new ToastNotificationEventArgs(this.PluginID, Title, Message, ExpansionTime, ToastType));
            }
        }
    }
}
