/*
 * Static logging front end that filters messages by a level stored in the current user's registry
 * and forwards the rest to an NLog logger. The static constructor opens or creates the SDInfo key
 * and loads LogLevel once. SendLogMessage compares each message type against that cached value, so
 * a level written through SetLogLevel takes effect only after GetLogLevel is called again.
 */
using Microsoft.Win32;
using NLog;
using System;
using System.Reflection;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public static class ReportLogger
    {
        /// <summary>
        /// Регистр для сбора в нем данных для сбора файла диагностики
        /// </summary>
        static RegistryKey LogLevelReg { get; set; }
        public static Logger Logger;
        /// <summary>
        /// Уровень вывода с обработчика для вывода сообщений при сборе данных
        /// <para>0 - Дебаг</para>
        /// <para>1 - ошибки и сообщения</para>
        /// <para>2 - только ошибки ошибки</para>
        /// </summary>
        public static int LogLevel { get; set; }
        private static string LogLevelValueName;

        static ReportLogger()
        {
            Logger = NLog.LogManager.GetCurrentClassLogger();
            LogLevelValueName = "LogLevel";
            try
            {

                // CreateSubKey opens the key if it exists or creates it, writable; if this throws,
                // the key stays null and GetLogLevel falls back to level 0.
                LogLevelReg = Registry.CurrentUser.CreateSubKey("Software\\WELLETEC\\SDInfo", true);

            }
            catch (Exception)
            {
                LogLevelReg = null;
            }
            GetLogLevel();
        }
        public static void SetLogLevel(int Level)
        {

            LogLevelReg.SetValue(LogLevelValueName, Level, RegistryValueKind.DWord);
        }
        public static void GetLogLevel()
        {
            try
            {
                // A missing value is first written as 0, so the first run stores a default level
                // that can be edited later.
                if (LogLevelReg.GetValue(LogLevelValueName) == null)
                {
                    SetLogLevel(0);
                }
                // The cast needs a DWORD value; any other value type, or a null key, throws and is
                // caught, leaving LogLevel at 0.
                LogLevel = (int)LogLevelReg.GetValue(LogLevelValueName);
            }
            catch
            {
                LogLevel = 0;
            }
        }

        public static void SendLogMessage(string Message, MessageTypes MessageType)
        {
            // Any exception from reflection or NLog is swallowed, so logging never interrupts data
            // collection.
            try
            {
                // Messages whose type has a numeric value below LogLevel are dropped; a type other
                // than Error, Warning or Debug passes this filter but matches no case below, so it
                // is not logged.
                if (MessageType < (MessageTypes)LogLevel)
                {
                    return;
                }
                Message = Assembly.GetExecutingAssembly().GetName().Name + ": " + Message;
                switch (MessageType)
                {
                    case MessageTypes.Error:
                        Logger.Error(Message);
                        break;
                    case MessageTypes.Warning:
                        Logger.Warn(Message);
                        break;
                    case MessageTypes.Debug:
                        Logger.Debug(Message);
                        break;
                }
            }
            catch
            {
            }
        }
    }
}
