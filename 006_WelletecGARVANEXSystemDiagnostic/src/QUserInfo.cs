/*
 * Holds one user session row with user, session name, id, state, idle time and logon time, filled
 * through GetQUserInfo and round-tripped through a QUser element. The text fields are stored
 * exactly as given. LogonTime is written and parsed with the minute-precision pattern dd.MM.yyyy
 * HH:mm in the invariant culture, so seconds are lost on the way to XML.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Сессия пользователя из вывода quser
    /// </summary>
    public class QUserInfo : ObservableValidator, IConvertXml, IValidate
    {
        [PropertyHeader("Пользователь")]
        public string UserName { get; private set; }
        [PropertyHeader("Сеанс")]
        public string SessionName { get; private set; }
        [PropertyHeader("ID")]
        public string Id { get; private set; }
        [PropertyHeader("Статус")]
        public string State { get; private set; }
        [PropertyHeader("Бездействие")]
        public string IdleTime { get; private set; }
        [PropertyHeader("Время входа")]
        public DateTime LogonTime { get; private set; }

        /// <summary>
        /// The setters are private, so this is the only way to fill an instance. It returns the
        /// same object so the call can be chained after new, as FromXml does.
        /// </summary>
        public QUserInfo GetQUserInfo(string UserName, string SessionName, string Id, string State, string IdleTime, DateTime LogonTime)
        {
            this.UserName = UserName;
            this.SessionName = SessionName;
            this.Id = Id;
            this.State = State;
            this.IdleTime = IdleTime;
            this.LogonTime = LogonTime;
            return this;
        }

        public XmlNode ToXml(XmlDocument Xml)
        {
            // The invariant culture fixes the separators, so the text matches the pattern FromXml
            // parses.
            return OsXml.Element(Xml, "QUser", ("UserName", UserName), ("SessionName", SessionName), ("Id", Id), ("State", State),
                ("IdleTime", IdleTime), ("LogonTime", LogonTime.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)));
        }

        public object FromXml(XmlNode Node)
        {
            string Get(string name) => OsXml.Attr(Node, name);
            // Every attribute must be present, and LogonTime must match the pattern ToXml writes,
            // or ParseExact throws FormatException.
            return new QUserInfo().GetQUserInfo(Get("UserName"), Get("SessionName"), Get("Id"), Get("State"), Get("IdleTime"),
                DateTime.ParseExact(Get("LogonTime"), "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));
        }

        public override string ToString() =>
            $"Пользователь = {UserName}\nСеанс = {SessionName}\nID = {Id}\nСтатус = {State}\nБездействие = {IdleTime}\nВремя входа = {LogonTime:dd.MM.yyyy HH:mm}";

        public WarningModel Validate()
        {
            ValidateAllProperties();
            return new WarningModel { SectionName = "Сессии пользователей", SectionParentName = "Идентификационная информация", Errors = new List<ValidationResult>(GetErrors()) };
        }
    }
}
