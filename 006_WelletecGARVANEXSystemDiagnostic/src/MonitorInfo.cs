/*
 * Holds the display properties of one monitor as strings passed in by the caller, with no WMI
 * query or conversion of its own. GetMonitorInfo stores the seven values and returns the same
 * instance for chaining. ToString lists them with their labels, Validate wraps the validation
 * errors in a WarningModel for the monitors section, and the == and != operators compare all seven
 * strings. Unlike the other hardware classes shown, it has no XML conversion.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;
using System.Management;
using System.Text;
using System.Windows;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class MonitorInfo : ObservableValidator, IValidate
    {
        [PropertyHeader("Монитор")]
        public string MonitorName { get; private set; }
        [PropertyHeader("Модель")]
        public string MonitorModel { get; private set; }
        [PropertyHeader("Идентификатор")]
        public string MonitorId { get; private set; }
        [PropertyHeader("Высота экрана")]
        public string ScreenHeight { get; private set; }
        [PropertyHeader("Ширина экрана")]
        public string ScreenWidth { get; private set; }
        [PropertyHeader("Частота обновления")]
        public string RefreshRate { get; private set; }
        [PropertyHeader("Глубина цвета")]
        public string ColorDepth { get; private set; }
        public MonitorInfo() { }

        /// <summary>
        /// Values are stored exactly as given, including null, so ToString and the operators see
        /// the caller's text unchanged. Calling it again overwrites every property.
        /// </summary>
        public MonitorInfo GetMonitorInfo(string Name, string Model, string Id, string Height, string Width, string Refresh, string Depth)
        {
            MonitorName = Name;
            MonitorModel = Model;
            MonitorId = Id;
            ScreenHeight = Height;
            ScreenWidth = Width;
            RefreshRate = Refresh;
            ColorDepth = Depth;
            return this;
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            text.Append("Название = " + MonitorName + "\n");
            text.Append("Модель = " + MonitorModel + "\n");
            text.Append("Идентификатор = " + MonitorId + "\n");
            text.Append("Высота экрана = " + ScreenHeight + "\n");
            text.Append("Ширина экрана = " + ScreenWidth + "\n");
            text.Append("Частота развертки = " + RefreshRate + "\n");
            text.Append("Глубина цвета = " + ColorDepth);
            return text.ToString();
        }


        /// <summary>
        /// ValidateAllProperties from ObservableValidator collects the errors that GetErrors then
        /// returns for the monitors section.
        /// </summary>
        public WarningModel Validate()
        {
            ValidateAllProperties();
            return new WarningModel() { SectionName = "Мониторы", SectionParentName="Оборудование", Errors = GetErrors() };
        }
        public static bool operator ==(MonitorInfo p1, MonitorInfo p2)
        {
            // The object casts keep these null checks from calling this operator recursively. Two
            // nulls are equal, and one null with one instance is not.
            if ((object)p2 == null) return (object)p1 == null;
            if ((object)p1 == null) return (object)p2 == null;
            return p1.MonitorName == p2.MonitorName &&
                p1.MonitorModel == p2.MonitorModel &&
                p1.MonitorId == p2.MonitorId &&
                p1.ScreenHeight == p2.ScreenHeight &&
                p1.ScreenWidth == p2.ScreenWidth &&
                p1.RefreshRate == p2.RefreshRate &&
                p1.ColorDepth == p2.ColorDepth;
        }
        public static bool operator !=(MonitorInfo p1, MonitorInfo p2)
        {
            // This mirrors == exactly: it is true when exactly one side is null or any of the
            // seven strings differ.
            if ((object)p2 == null) return (object)p1 != null;
            if ((object)p1 == null) return (object)p2 != null;
            return p1.MonitorName != p2.MonitorName ||
                p1.MonitorModel != p2.MonitorModel ||
                p1.MonitorId != p2.MonitorId ||
                p1.ScreenHeight != p2.ScreenHeight ||
                p1.ScreenWidth != p2.ScreenWidth ||
                p1.RefreshRate != p2.RefreshRate ||
                p1.ColorDepth != p2.ColorDepth;
        }
    }
}
