using NLog;
using System;
using System.IO.Pipes;
using System.Windows;

namespace Welletec.AU.ControlCenter
{
	/// <summary>
	/// Класс для организации работы с pipe-сервером
	/// </summary>
	public static class PipeStreamer
	{
		private static string serverName = "asconservices";
		/// <summary>
		/// Only signals a running instance: it connects and sends nothing. It uses the per-user
		/// pipe name, and any connection failure, or no server within 5 seconds, is ignored.
		/// </summary>
		public static void PipeClient()
		{
			using (NamedPipeClientStream pipeClient =
				new NamedPipeClientStream(".", serverName + Environment.UserName, PipeDirection.In))
			{
				try
				{
					pipeClient.Connect(5000);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// The loop serves one connection per server stream, then opens a new one. With isNewNaming
		/// false the name lacks the user suffix, while PipeClient always adds it.
		/// </summary>
		public static void PipeServer(bool isNewNaming = true)
		{
			string pipeName = serverName;
			if (isNewNaming)
			{
				pipeName = serverName + Environment.UserName;
			}
			while (true)
			{
				try
				{
					using (var pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.Out))
					{
						pipeServer.WaitForConnection();
						//чтобы действие с изменением видимости формы смогла выполниться из отдельного потока,
						//в котором выполняется прослушивание pipe-сервера, оно отправляется в Dispatcher 
						//текущего приложения.
						Application.Current.Dispatcher.Invoke(() =>
						{
							LogManager.GetCurrentClassLogger().Info("Запуск главного окна через pipe-сервер");
							// Each signal replaces the tray icon and its manager with fresh
							// instances.
							MainWindow.NotifyIconManager?.Dispose();
							(Application.Current.MainWindow as MainWindow).notifyIcon =
								new System.Windows.Forms.NotifyIcon();
							MainWindow.NotifyIconManager =
								new NotifyIconManager((Application.Current.MainWindow as MainWindow).notifyIcon);
							Application.Current.MainWindow.Visibility =
								System.Windows.Visibility.Visible;
							Application.Current.MainWindow.Topmost = true;
							Application.Current.MainWindow.ShowInTaskbar = true;

							//выставляем в качестве выбранного плагина - модуль обновлений
							for (int i = 0; i < (Application.Current.MainWindow as MainWindow).UIPluginsList.Items.Count; i++)
							{
								UIPluginContainer container =
								(Application.Current.MainWindow as MainWindow).UIPluginsList.Items[i] as UIPluginContainer;
								// The first module with this ID is selected; if there is none, the
								// selection is left unchanged.
								if (container.PluginID == "AutoupdatePlugin")
								{
									(Application.Current.MainWindow as MainWindow).UIPluginsList.SelectedIndex = i;
									LogManager.GetCurrentClassLogger().Info("Определён индекс модуля Обновления");
									break;
								}
							}
						});
					}
				}
				catch (Exception ex)
				{
					// Any failure ends the loop for good, and later launches are no longer
					// answered.
					LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
					//если что-то пошло не по плану, в частности у нас выключили операционную систему
					//это нужно для того, чтобы процесс более не влиял на работу ОС в этот сеанс работы
					break;
				}
			}

		}
	}
}
