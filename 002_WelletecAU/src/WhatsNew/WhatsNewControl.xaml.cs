/*
 * A WPF plugin view that shows a news feed and refreshes it on demand and every 30 minutes.
 * Initialize starts a shared static timer and loads once. The timer tick, Command1 and
 * UpdateCommand all go through GetModel, which fetches a fresh model off the UI thread, binds it
 * as DataContext and raises toast events for new items or an HTTP error. Terminate stops the
 * timer.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;
using Welletec.AU.PluginConnector;
using System.Diagnostics;

namespace Welletec.AU.WhatsNew {
	/// <summary>
	/// Логика взаимодействия для WhatsNewControl.xaml
	/// </summary>
	public partial class WhatsNewControl : UserControl, IPlugin {
		#region Свойства
		/// <summary>
		/// Holds the last fetched model, the same object that is set as DataContext.
		/// </summary>
		private WhatsNewModel Model { get; set; }
		public string DisplayName { get; set; } = "Что нового";
		public int DisplayIconCode { get; set; } = 0xE021;
		public string Description { get; set; } = "Что нового";
		public string PluginID { get; set; } = "WhatsNewPlugin";
		public string HelpLink { get; set; } = "watsnew.html";
		public string UpdateCommandDescription { get; set; }
		public string ExpressPanelCommandDescription { get; set; }
		public string Command1Description { get; set; }
		public string Command2Description { get; set; }
		public string Command3Description { get; set; }
		public string Command4Description { get; set; }
		public string Command5Description { get; set; }
		#endregion

		public WhatsNewControl() {
			InitializeComponent();
		}

		#region Таймер
		/// <summary>
		/// Таймер проверки новостей
		/// </summary>
		public static DispatcherTimer NewsTimer { get; set; }
		#endregion

		#region События
		/// <summary>
		/// Событие наступления тоста в трее
		/// </summary>
		public event EventHandler<ToastNotificationEventArgs> OnShowToastNotification;
		#endregion

		#region Доступные пунткы меню
		/// <summary>
		/// Получить модель новостей
		/// </summary>
		public async void Command1() {
			Cursor = Cursors.Wait;
			// GetModel returns true once it completes, so the arrow cursor comes back only after
			// the refresh finishes.
			if(await GetModel()) Cursor = Cursors.Arrow;
		}
		/// <summary>
		/// Пункт 2 меню
		/// </summary>
		public void Command2() {
		
		}
		/// <summary>
		/// Пункт 3 меню
		/// </summary>
		public void Command3() {
		
		}
		/// <summary>
		/// Пункт 4 меню
		/// </summary>
		public void Command4() {
		
		}
		/// <summary>
		/// Пункт 5 меню
		/// </summary>
		public void Command5() {
		
		}
		#endregion
		#region Интерфейс IPlugin
		public UserControl GetPlugin() {
			return this;
		}
		public async void Initialize() {
			// The timer is static, so all instances share it, and each call to Initialize replaces
			// it with a new timer.
			NewsTimer = new DispatcherTimer();
			NewsTimer.Interval = TimeSpan.FromMinutes(30);
			NewsTimer.Tick += NewsTimer_Tick;
			NewsTimer.Start();
			// Loads right away instead of waiting for the first 30-minute tick.
			await GetModel();
		}
		/// <summary>
		/// Обновить новости, как пункт 1 меню
		/// </summary>
		public void UpdateCommand() {
			Command1();
		}
		public void ExpressPanelCommand() {

		}
		/// <summary>
		/// Остановить таймер проверки новостей
		/// </summary>
		public void Terminate() {
			// Null-conditional because Terminate may run before Initialize has created the timer.
			NewsTimer?.Stop();
		}
		#endregion
		private async void NewsTimer_Tick(object sender, EventArgs e) {
			await GetModel();
		}
		private void Hyperlink_RequestNavigate(object sender,
											   System.Windows.Navigation.RequestNavigateEventArgs e) {
			Uri uri = e.Uri;
			if(uri != null && uri.IsAbsoluteUri &&
			   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)) {
				Process.Start(new ProcessStartInfo(uri.AbsoluteUri));
			}
			// The event is marked handled in every case, so the Hyperlink never navigates by
			// itself; links that are not http or https are dropped.
			e.Handled = true;
		}
		/// <summary>
		/// Обновить модель новостей из сети
		/// </summary>
		/// <returns></returns>
		private async Task<bool> GetModel() {
			// The new instance only launches the fetch. GetWhatsNewModel builds and returns a
			// separate, populated model, which replaces the binding on each refresh.
			Model = await new WhatsNewModel().GetWhatsNewModel();
			DataContext = Model;
			// An HTTP error takes precedence: only the error toast is raised, even if locally
			// loaded items are marked new.
			if(!Model.IsHTTPError) {
				if(Model.HasLatestNews) {
					OnShowToastNotification?.Invoke(this, new ToastNotificationEventArgs(PluginID, "АСКОН", "У нас есть новости", TimeSpan.FromSeconds(10), ToastNotificationType.Information));
				}
			} else {
				OnShowToastNotification?.Invoke(this, new ToastNotificationEventArgs(PluginID, "АСКОН", Model.HTTPError, TimeSpan.FromSeconds(10), ToastNotificationType.Error));
			}
			return true;
		}
		/// <summary>
		/// Если указатель мыши попал в область WhatsNewControl, убираем пометку IsLatest со всех новостей
		/// </summary>
		private void UserControl_MouseEnter(object sender, MouseEventArgs e) {
			WhatsNewModel model = ((FrameworkElement)sender).DataContext as WhatsNewModel;
			// ToList takes a snapshot before each IsLatest flag is cleared. HasLatestNews is
			// computed on read, so it turns false without a notification of its own.
			model?.News.ToList().ForEach(f => f.IsLatest = false);
		}
	}
}
