/*
 * Supplies Russian display text for values collected from WMI and the environment. It holds a
 * dictionary keyed by English status strings, arrays indexed by numeric codes, a table of log
 * sampling periods, and size-conversion helpers that format with unit suffixes. Every member is
 * static and shared by the collectors.
 */
using System.Collections.Generic;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Текстовые представления значений WMI и единиц измерения для вывода отчета.
    /// </summary>
    public static class Translation
    {
        /// <summary>
        /// Lookups are exact and case-sensitive, and the indexer throws KeyNotFoundException for a
        /// string not listed. Callers such as the administrator check rely on the "True" and
        /// "False" keys.
        /// </summary>
        public static readonly Dictionary<string, string> Translations = new Dictionary<string, string>
        {
            { "True", "Да" }, { "False", "Нет" },
            { "OK", "Исправно" }, { "Degraded", "Ухудшено" }, { "Error", "Ошибка" }, { "Unknown", "Неизвестно" },
            { "Running", "Работает" }, { "Stopped", "Остановлена" }, { "Paused", "Приостановлена" },
            { "Start Pending", "Запускается" }, { "Stop Pending", "Останавливается" },
            { "Auto", "Автоматически" }, { "Manual", "Вручную" }, { "Disabled", "Отключена" }, { "Boot", "При загрузке" }, { "System", "Системой" },
            { "Own Process", "Собственный процесс" }, { "Share Process", "Общий процесс" },
            { "Kernel Driver", "Драйвер ядра" }, { "File System Driver", "Драйвер файловой системы" },
            { "Normal", "Обычный" }, { "Ignore", "Игнорировать" }, { "Severe", "Серьезный" }, { "Critical", "Критический" },
        };

        /// <summary>
        /// Период выборки журналов в миллисекундах (0 - без ограничения) и его название.
        /// </summary>
        public static readonly Dictionary<long, string> SystemTime = new Dictionary<long, string>
        {
            { 0, "Все время" },
            { 3600000, "1 час" },
            { 86400000, "1 сутки" },
            { 604800000, "7 суток" },
            { 2592000000, "30 суток" },
        };

        /// <summary>
        /// Название периода; период вне таблицы пишется числом с " сек.", как его читают обратно.
        /// </summary>
        public static string GetSystemTime(long Time) =>
            SystemTime.TryGetValue(Time, out string text) ? text : Time + " сек.";

        /// <summary>
        /// Divides twice by 1024, so 8388608 KB gives "8.00 ГБ". The "0.00" format uses the current
        /// culture's decimal separator.
        /// </summary>
        public static string KBToGB(double KB) => (KB / 1024 / 1024).ToString("0.00") + " ГБ";
        /// <summary>
        /// Divides three times by 1024, so 1073741824 bytes give "1.00 ГБ".
        /// </summary>
        public static string ByteToGB(double Byte) => (Byte / 1024 / 1024 / 1024).ToString("0.00") + " ГБ";
        /// <summary>
        /// Rounds to whole kilobytes, so 2048 bytes give "2 КБ".
        /// </summary>
        public static string ByteToKB(double Byte) => (Byte / 1024).ToString("0") + " КБ";

        /// <summary>
        /// Each array maps a position to a label, for example Access[3] is "Чтение и запись". A
        /// position outside the array throws IndexOutOfRangeException, so callers must turn codes
        /// into positions within range.
        /// </summary>
        public static readonly string[] Access = { "Неизвестно", "Чтение", "Запись", "Чтение и запись", "Однократная запись" };
        public static readonly string[] DriveType = { "Неизвестно", "Нет корневого каталога", "Съемный диск", "Локальный диск", "Сетевой диск", "Компакт-диск", "RAM-диск" };
        /// <summary>
        /// Positions run from 0 to 20, starting with "Другое" at 0 and "Неизвестно" at 1.
        /// </summary>
        public static readonly string[] Availability = { "Другое", "Неизвестно", "Работает", "Предупреждение", "Тестирование", "Неприменимо", "Питание отключено", "Не в сети", "Не в работе", "Ухудшено", "Не установлено", "Ошибка установки", "Энергосбережение - неизвестно", "Энергосбережение - низкое энергопотребление", "Энергосбережение - ожидание", "Цикл питания", "Энергосбережение - предупреждение", "Приостановлено", "Не готово", "Не настроено", "Бездействует" };
        public static readonly string[] CurrentScanMode = { "Другой", "Неизвестно", "Чересстрочный", "Построчный" };
        public static readonly string[] PrinterState = { "Готов", "Приостановлен", "Ошибка", "Ожидает удаления", "Замятие бумаги", "Нет бумаги", "Ручная подача", "Проблема с бумагой", "Не в сети", "Ввод-вывод", "Занят", "Печать", "Выходной лоток заполнен", "Нет данных", "Ожидание", "Обработка", "Инициализация", "Прогрев", "Мало тонера", "Нет тонера", "Вывод страницы", "Требуется вмешательство пользователя", "Нет памяти", "Крышка открыта", "Сервер неизвестен", "Энергосбережение" };
        /// <summary>
        /// Positions run from 0 to 6, so only those seven indexes have labels.
        /// </summary>
        public static readonly string[] PrinterStatus = { "Другое", "Неизвестно", "Простаивает", "Печать", "Прогрев", "Печать остановлена", "Не в сети" };
        public static readonly string[] TcpipNetbiosOptions = { "Параметры NetBIOS от DHCP", "NetBIOS поверх TCP/IP включен", "NetBIOS поверх TCP/IP отключен" };
    }
}
