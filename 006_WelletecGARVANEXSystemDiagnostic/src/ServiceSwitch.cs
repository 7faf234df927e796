using System.ComponentModel;
using System.ServiceProcess;
using System.Diagnostics;
using Microsoft.Win32;
using System;

namespace Welletec.GARVANEX.SystemDiagnostic
{
	/// <summary>
	/// Класс - переключатель (запуск/останов/перезапуск) системных служб, заданных в качестве служб.
	/// </summary>
	public static class ServiceSwitch
    {
		/// <summary>
		/// Получить состояние запрошенной службы (ServiceProcess/ServiceController).
		/// </summary>
		/// <param name="serviceName">Имя службы (не <b>Displayed name</b> !!! ).</param>
		/// <param name="msg">Сообщение, переменная по ссылке.</param>
		/// <returns>
		/// Состояние службы (ServiceControllerStatus):Stopped = 1; StartPending = 2; StopPending = 3; Running = 4; ContinuePending = 5; PausePending = 6; Paused = 7; 
		/// </returns>
		public static int GetServiceStatus(string serviceName, out string msg)
		{
			// 0 is not a ServiceControllerStatus value, so a zero result means the status could
			// not be read and msg holds the reason.
			int result = 0;
			msg = "";
			try
			{
				ServiceController svcCtrl = new ServiceController(serviceName);

				// Status is read when first accessed, so an unknown service name throws here
				// rather than in the constructor.
				result = (int)svcCtrl.Status;
			}
			catch (Exception ex)
			{
				msg = ex.Message;
			}
			return result;
		}

		/// <summary>
		/// Записать запрошенную величину StartType для службы затаблицу реестра Services.
		/// </summary>
		/// <param name="serviceName">Имя службы (не <b>Displayed name</b> !!! ).</param>
		/// <param name="iStartType">ServiceStartMode тип запуска службы:Boot = 0; System = 1; Automatic = 2; Manual = 3; Disabled = 4.</param>
		/// <param name="msg">Сообщение, переменная по ссылке.</param>
		/// <returns></returns>
		public static bool SetServiceStartTypeRegistry(string serviceName, int iStartType, out string msg)
		{
			bool bRes = false;
			msg = "";
			RegistryKey rKey;
			string keyAddress = @"SYSTEM\CurrentControlSet\Services\" + serviceName;
			try
			{
				// OpenSubKey returns null for an unknown service name, which the catch reports
				// instead of creating a bogus key under Services.
				rKey = Registry.LocalMachine.OpenSubKey(keyAddress, true) ?? throw new ArgumentException("Служба не найдена: " + serviceName);

				// The value is written as given, with no range check; the service manager reads
				// Start as 0 to 4.
				rKey.SetValue("Start", iStartType, RegistryValueKind.DWord);

				// Close is skipped if SetValue throws, leaving the key open until it is collected.
				rKey.Close();

				bRes = true;
			}
			catch (Exception ex)
			{
				// ToString keeps the stack trace, unlike the other methods, which return only the
				// message.
				msg = ex.ToString();
			}

			return bRes;
		}
		/// <summary>
		/// Запросить у системы (sc!.exe) изменение величины StartType для службы.
		/// </summary>
		/// <param name="serviceName">Имя службы (не <b>Displayed name</b> !!! ).</param>
		/// <param name="iStartType">ServiceStartMode тип запуска службы:Boot = 0; System = 1; Automatic = 2; Manual = 3; Disabled = 4.</param>
		/// <param name="msg">Сообщение, переменная по ссылке.</param>
		/// <returns></returns>
		public static bool SetServiceStartType(string serviceName, int iStartType, out string msg)
		{
			bool bRes = false;
			msg = "";

			ProcessStartInfo startInfo = new ProcessStartInfo();
			startInfo.FileName = @"sc";
			// Values 0 and other values outside 1 to 4 fall back to demand.
			string startMode = "demand";
			if (iStartType == 1) startMode = "delayed-auto ";
			if (iStartType == 2) startMode = "auto";
			if (iStartType == 3) startMode = "demand";
			if (iStartType == 4) startMode = "disabled";
			// sc expects a space after "start=" and the mode as a separate token; quotes are
			// stripped from the name so it cannot end the quoted argument.
			startInfo.Arguments = "config \"" + (serviceName ?? "").Replace("\"", "") + "\" start= " + startMode;
			// The runas verb only takes effect through the shell, so UseShellExecute must stay
			// true.
			startInfo.UseShellExecute = true;
			startInfo.Verb = "runas";
			startInfo.WindowStyle = ProcessWindowStyle.Hidden;

			Process proc = new Process();

			try
			{
				// true here means only that sc was launched; its exit code is checked below.
				proc = System.Diagnostics.Process.Start(startInfo);
				bRes = true;
			}
			// The user does not have permission.
			catch (Win32Exception) { }

			// Start can return null when the shell reuses a process, so the wait is guarded. sc
			// exits with the system error code of a rejected change, e.g. an unknown service.
			if (bRes && proc != null)
			{
				proc.WaitForExit();
				bRes = proc.ExitCode == 0;
				if (!bRes) msg = new Win32Exception(proc.ExitCode).Message;
			}
			return bRes;
		}

		/// <summary>
		/// Запуск службы.
		/// </summary>
		/// <param name="serviceName">Имя службы (не <b>Displayed name</b> !!! ).</param>
		/// <param name="msg">Сообщение, переменная по ссылке.</param>
		/// <returns></returns>
		public static bool StartService(string serviceName, out string msg)
		{
			bool bRes = false;
			msg = "";
			try
			{
				ServiceController svcCtrl = new ServiceController(serviceName);
				if (svcCtrl.Status != ServiceControllerStatus.Running)
				{
					svcCtrl.Start();
					// WaitForStatus throws System.ServiceProcess.TimeoutException after one
					// minute, which is reported through msg with false.
					svcCtrl.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
					msg = "Служба была успешно запущена!";
				}
				else
				{
					msg = "Служба уже запущена!";
				}
				bRes = true;
			}
			catch (Exception ex)
			{
				msg = ex.Message;
			}
			return bRes;
		}

		/// <summary>
		/// Останов службы.
		/// </summary>
		/// <param name="serviceName">Имя службы (не <b>Displayed name</b> !!! ).</param>
		/// <param name="msg">Сообщение, переменная по ссылке.</param>
		/// <returns></returns>
		public static bool StopService(string serviceName, out string msg)
		{
			bool bRes = false;
			msg = "";
			try
			{
				ServiceController svcCtrl = new ServiceController(serviceName);
				if (svcCtrl.Status != ServiceControllerStatus.Stopped)
				{
					svcCtrl.Stop();
					svcCtrl.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
					msg = "Служба была успешно остановлена!";
				}
				else
				{
					msg = "Служба уже остановлена!";
				}
				bRes = true;
			}
			catch (Exception ex)
			{
				msg = ex.Message;
			}
			return bRes;
		}

		/// <summary>
		/// Перезапуск службы (включает Останов и запуск).
		/// </summary>
		/// <param name="serviceName">Имя службы (не <b>Displayed name</b> !!! ).</param>
		/// <param name="msg">Сообщение, переменная по ссылке.</param>
		/// <returns></returns>
		public static bool RestartService(string serviceName, out string msg)
		{
			bool bRes = false;
			msg = "";
			try
			{
				ServiceController svcCtrl = new ServiceController(serviceName);
				TimeSpan timeOut = TimeSpan.FromMinutes(1);
				if (svcCtrl.Status != ServiceControllerStatus.Stopped)
				{
					msg = "Перезапуск службы. Останавливаем службу...";
					svcCtrl.Stop();
					// Stop throws when the service cannot be stopped, so the start step never runs
					// and msg keeps the last progress text replaced by the exception message.
					svcCtrl.WaitForStatus(ServiceControllerStatus.Stopped, timeOut);
					msg = "Служба была успешно остановлена!";
				}
				// The controller caches Status; WaitForStatus refreshes it, so this check sees the
				// state reached by the stop step.
				if (svcCtrl.Status != ServiceControllerStatus.Running)
				{
					msg = "Перезапуск службы. Запускаем службу...";
					svcCtrl.Start();
					svcCtrl.WaitForStatus(ServiceControllerStatus.Running, timeOut);
					msg = "Служба была успешно запущена!";
				}
				bRes = true;
			}
			catch (Exception ex)
			{
				msg = ex.Message;
			}
			return bRes;
		}
	}
}
