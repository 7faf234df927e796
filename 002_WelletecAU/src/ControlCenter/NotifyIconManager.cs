using NLog;
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;

namespace Welletec.AU.ControlCenter
{
	/// <summary>
	/// Класс, управляющий иконкой в трэе
	/// </summary>
	public class NotifyIconManager : IDisposable
	{
		private ProductDiagnostic.WelletecProductsInfo bufModel;

		private DispatcherTimer timer;

		/// <summary>
		/// Получаем версию программы
		/// </summary>
		/// <returns></returns>
		private Version ProgramVersion
		{
			get
			{
				//фиксируем версию на некоторое время
				return new Version(2, 0, 0, 1);
			}
		}

		/// <summary>
		/// Текст всплывающей подсказки, приложения
		/// </summary>
		private string TrayToolTip
		{
			get
			{
				return Properties.Resources.ServiceName + " " + ProgramVersion?.ToString();
			}
		}

		/// <summary>
		/// Иконка приложения
		/// </summary>
		public NotifyIcon NotifyIcon { get; set; }


		/// <summary>
		/// Инициализация менеджера иконки в трэе
		/// </summary>
		public NotifyIconManager()
		{
			// Ticks every 10 seconds on the dispatcher of the creating thread and stops itself at
			// the first tick that finds the notification queue empty, or when the manager is disposed.
			timer = new DispatcherTimer();
			timer.Tick += new EventHandler(dispatcherTimer_Tick);
			timer.Interval = new TimeSpan(0, 0, 10);
			timer.Start();
		}

		private void dispatcherTimer_Tick(object sender, EventArgs e)
		{
			// While notifications are pending, nothing happens and the timer keeps running; the
			// icon is reset only once the queue has drained.
			if (App.NotificationQueue.Count == 0)
			{
				// The icon is hidden, the queue is recreated, the icon is restored and shown
				// again, and only then is the queue marked ready for balloons.
				NotifyIcon.Visible = false;
				((App)System.Windows.Application.Current).DeinitializeNotificationQueue();
				NotifyIcon.Icon = Properties.Resources.AU;
				NotifyIcon.Visible = true;
				((App)System.Windows.Application.Current).InitializeNotificationQueue();
				App.NotificationQueue.SetIconReadiness();
				((DispatcherTimer)sender).Stop();
			}
		}

		/// <summary>
		/// this() starts the timer first; NotifyIcon is assigned below, well before the first tick
		/// 10 seconds later.
		/// </summary>
		public NotifyIconManager(NotifyIcon TrayIcon)
			: this()
		{
			LogManager.GetCurrentClassLogger().Info("Начало инициализации иконки");
			InitializeIcon(ref TrayIcon);
			NotifyIcon = TrayIcon;
			LogManager.GetCurrentClassLogger().Info("Инициализация иконки завершена");
		}



		/// <summary>
		/// Методы инициализации иконки.
		/// Здесь идет ее создание и конфигурация
		/// </summary>
		/// <param name="icon"></param>
		private void InitializeIcon(ref NotifyIcon icon)
		{
			LogManager.GetCurrentClassLogger().Info("Инициализация иконки");
			#region Контекстное меню
			var menu = new ContextMenu();
			menu.MenuItems.Add(Properties.Resources.ServiceName, MenuItem_Click_Open);
			menu.MenuItems.Add("Выйти из приложения", MenuItem_Click_Exit);
			#endregion
			if (icon == null)
			{
				icon = new NotifyIcon()
				{
					Icon = Properties.Resources.AU,
					ContextMenu = menu,
					Text = TrayToolTip,
				};
			}
			else
			{
				icon.Icon = Properties.Resources.AU;
				icon.ContextMenu = menu;
				icon.Text = TrayToolTip;
			}

			// Dispose detaches exactly these three handlers; keep both lists in step.
			icon.MouseClick += new MouseEventHandler(TaskbarIconClick);
			icon.BalloonTipClicked += NotifyIcon_BalloonTipClicked;
			icon.BalloonTipClosed += NotifyIcon_BalloonTipClosed;
			SetIconVisibility(true, icon);
		}

		private void NotifyIcon_BalloonTipClicked(object sender, EventArgs e)
		{
			MenuItem_Click_Open(sender, e);
			App.NotificationQueue.Dequeue();
		}

		/// <summary>
		/// Выход из приложения через контекстное меню иконки в трэе
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MenuItem_Click_Exit(object sender, EventArgs e)
		{
			try
			{
				// The icon is hidden before shutdown so that it does not stay behind in the tray.
				SetIconVisibility(false, NotifyIcon);
				System.Windows.Application.Current.Shutdown();
			}
			catch (Exception ex)
			{
				LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
			}
		}

		/// <summary>
		/// Открытие панели управления через контекстное меню иконки в трэе
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MenuItem_Click_Open(object sender, EventArgs e)
		{
			(System.Windows.Application.Current.MainWindow as MainWindow)?.OpenMainWindow(sender, e);
		}

		/// <summary>
		/// A left click opens the launcher beside the tray. The launcher closes when it loses focus,
		/// so a click that has just closed it this way does not open it again.
		/// </summary>
		private void TaskbarIconClick(object sender, MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Left)
				return;
			if (App.LWindow != null && App.LWindow.IsDeactivated && Environment.TickCount - App.LWindow.LastDeactivationTick < 500)
				return;
			App.LWindow = new Launcher.LauncherWindow((System.Windows.Application.Current.MainWindow as MainWindow).Model.ProductModel, App.PluginManager.GetActivePlugins());
			App.LWindow.Show();
		}

		private void NotifyIcon_BalloonTipClosed(object sender, EventArgs e)
		{
			App.NotificationQueue.Dequeue();
		}



		/// <summary>
		/// Изменение видимости иконки
		/// </summary>
		/// <param name="Visibility">Если True - иконка виде. Если False - не видна</param>
		/// <param name="Icon"></param>
		public void SetIconVisibility(bool Visibility, NotifyIcon Icon)
		{
			try
			{
				LogManager.GetCurrentClassLogger().Info(string.Format("Изменяем видимость иконки с {0} на {1}", Icon.Visible, Visibility));
				Icon.Visible = Visibility;
			}
			catch (Exception ex)
			{
				LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
			}
			finally
			{
				// Logs the visibility actually in effect, including when setting it threw.
				LogManager.GetCurrentClassLogger().Info(string.Format("Обновленная видимость иконки: {0}", Icon.Visible));
			}
		}


		/// <summary>
		/// The timer is stopped, handlers are detached and the menu disposed before the icon itself;
		/// the property is then nulled, so a second call only logs.
		/// </summary>
		public void Dispose()
		{
			LogManager.GetCurrentClassLogger().Info("Идет очистка ресурсов менеджера иконки");
			timer.Stop();
			#region Очистка ресурсов иконки
			if (NotifyIcon != null)
			{
				#region Освобождение контекстного меню

				NotifyIcon.MouseClick -= new MouseEventHandler(TaskbarIconClick);
				NotifyIcon.BalloonTipClicked -= NotifyIcon_BalloonTipClicked;
				NotifyIcon.BalloonTipClosed -= NotifyIcon_BalloonTipClosed;
				NotifyIcon.ContextMenu?.Dispose();
				NotifyIcon.ContextMenu = null;
				LogManager.GetCurrentClassLogger().Info("Очищены ресурсы контекстного меню иконки");
				#endregion
			}
			NotifyIcon?.Dispose();
			NotifyIcon = null;
			LogManager.GetCurrentClassLogger().Info("Очищены ресурсы иконки");
			#endregion
			LogManager.GetCurrentClassLogger().Info("Очищены ресурсы менеджера иконки");
		}
	}
}
