/*
 * Gathers who and where the diagnostic runs: an agent identifier from the HKLM registry, the
 * machine, domain, logon server and user names from the environment, whether the current user is
 * in the Administrators role, and the local time and time-zone name. GetCommonInformationInfo
 * fills the current instance and returns it. A failure of the registry read or of the role check
 * blanks only that field and logs a warning, and collection carries on. FromXml reads back six
 * values from child elements but not the time or zone, and == ignores those two as well.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Общая идентификационная информация рабочей станции. В XML пишется узлами раздела
    /// Identification; время и часовой пояс пишет сам отчет.
    /// </summary>
    public class IdentificationCommonInformation : ObservableValidator, IValidate
    {
        [PropertyHeader("Идентификатор агента")]
        public string AgentId { get; private set; }
        [PropertyHeader("Компьютер")]
        public string MachineName { get; private set; }
        [PropertyHeader("Домен")]
        public string DomainName { get; private set; }
        [PropertyHeader("Сервер входа")]
        public string LogonServer { get; private set; }
        [PropertyHeader("Пользователь")]
        public string UserName { get; private set; }
        [PropertyHeader("Пользователь - администратор")]
        public string UserIsAdmin { get; private set; }
        [PropertyHeader("Время")]
        public string DateTime { get; private set; }
        [PropertyHeader("Часовой пояс")]
        public string TimeZone { get; private set; }

        /// <summary>
        /// Overwrites all eight properties of this instance. The setters are private, so this
        /// method and the initializer in FromXml are the only places that set them.
        /// </summary>
        public IdentificationCommonInformation GetCommonInformationInfo()
        {
            try
            {
                // A missing key or a missing AgentSupervisor value ends the ?. chain with null and
                // gives "", the same result an exception produces below. RegistryView.Default
                // follows the bitness of the running process.
                AgentId = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default)
                    .OpenSubKey(@"SOFTWARE\WELLETEC\GARVANEX3.0", false)?.GetValue("AgentSupervisor")?.ToString() ?? "";
            }
            catch (Exception ex)
            {
                AgentId = "";
                ReportLogger.SendLogMessage(GetType().Name + ": " + ex.Message + "\r\n", MessageTypes.Warning);
            }
            MachineName = Environment.MachineName;
            DomainName = Environment.UserDomainName;
            // An unset LOGONSERVER variable gives "" rather than null.
            LogonServer = Environment.GetEnvironmentVariable("LOGONSERVER") ?? "";
            UserName = Environment.UserName;
            try
            {
                // IsInRole returns a bool whose ToString is "True" or "False", which
                // Translation.Translations maps to "Да" or "Нет". The check uses the token the
                // process runs with, so an unelevated process under UAC gets "Нет".
                UserIsAdmin = Translation.Translations[new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator).ToString()];
            }
            catch (Exception ex)
            {
                UserIsAdmin = "";
                ReportLogger.SendLogMessage(GetType().Name + ": " + ex.Message + "\r\n", MessageTypes.Warning);
            }
            // The invariant culture keeps the ':' separators fixed regardless of the machine's
            // regional settings.
            DateTime = System.DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            TimeZone = TimeZoneInfo.Local.DisplayName;
            return this;
        }

        /// <summary>
        /// Читает узлы Agent_ID, Computer, Domain, LogonServer, UserName и UserIsAdmin раздела
        /// Identification.
        /// </summary>
        public object FromXml(XmlNode Node)
        {
            var nodes = Node.ChildNodes.Cast<XmlNode>();
            // First throws when an element is missing, so all six elements must exist; the
            // element's inner text is taken as it is.
            string Get(string name) => nodes.First(c => c.Name == name).InnerText;
            // DateTime and TimeZone are left null in the returned object.
            return new IdentificationCommonInformation
            {
                AgentId = Get("Agent_ID"),
                MachineName = Get("Computer"),
                DomainName = Get("Domain"),
                LogonServer = Get("LogonServer"),
                UserName = Get("UserName"),
                UserIsAdmin = Get("UserIsAdmin"),
            };
        }

        public override string ToString() =>
            $"Идентификатор агента = {AgentId}\nКомпьютер = {MachineName}\nДомен = {DomainName}\n" +
            $"Сервер входа = {LogonServer}\nПользователь = {UserName}\nПользователь - администратор = {UserIsAdmin}";

        public WarningModel Validate()
        {
            ValidateAllProperties();
            return new WarningModel { SectionName = "Общая информация", SectionParentName = "Идентификационная информация", Errors = new List<ValidationResult>(GetErrors()) };
        }

        /// <summary>
        /// Время сбора и часовой пояс в сравнении не участвуют.
        /// </summary>
        public static bool operator ==(IdentificationCommonInformation i1, IdentificationCommonInformation i2)
        {
            if (i2 is null) return i1 is null;
            if (i1 is null) return i2 is null;
            // Compares exactly the six values that FromXml restores, so a freshly collected
            // instance can equal one read back from XML.
            return i1.AgentId == i2.AgentId && i1.MachineName == i2.MachineName && i1.DomainName == i2.DomainName
                && i1.LogonServer == i2.LogonServer && i1.UserName == i2.UserName && i1.UserIsAdmin == i2.UserIsAdmin;
        }

        public static bool operator !=(IdentificationCommonInformation i1, IdentificationCommonInformation i2) => !(i1 == i2);
    }
}
