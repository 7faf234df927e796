/*
 * Shared enumerations for commands, console startup states, event log entries, file watching,
 * license errors, host state, pending restarts, video controller data, queue priorities, report
 * sections and storage items. Most members carry Russian display text in a Description attribute,
 * so code that reads that attribute can show a label instead of the member name. Several enums
 * give explicit numbers that differ from declaration order, so converting an integer picks a
 * member by its value, not its position. DepPolicy and SystemConfiguration share their names with
 * enums in the SystemDiagnostic namespace imported above; inside this namespace the local ones
 * win, while a file importing both namespaces must qualify them.
 */
using Welletec.GARVANEX.SystemDiagnostic;
using System;
using System.ComponentModel;

namespace Welletec.GARVANEX.Common
{
    /// <summary>
    /// Статус выполняемой команды в менеджере команд
    /// </summary>
    public enum CommandState
    {
        /// <summary>
        /// All is -1, which keeps it apart from the real states 0 to 6; default(CommandState) is
        /// therefore Sending (0), not All.
        /// </summary>
        [Description("Показать все")]
        All = -1,

        [Description("Отправлено агенту")]
        Sending = 0,

        [Description("Отложено (агент недоступен)")]
        Delayed = 1,

        [Description("Выполняется агентом")]
        Started = 2,

        [Description("Запланировано (выполнение при перезагрузке)")]
        Sheduled = 3,

        /// <summary>
        /// Faulted, Completed and CompletedWithWarning are 4, 5 and 6, so the finished states form
        /// the top of the contiguous range 0 to 6.
        /// </summary>
        [Description("Завершено с ошибкой")]
        Faulted = 4,

        [Description("Завершено успешно")]
        Completed = 5,

        [Description("Завершено с предупреждением")]
        CompletedWithWarning = 6
    };

    /// <summary>
    /// Тип выполняемой команды в менеджере команд
    /// </summary>
    public enum CommandType
    {
        /// <summary>
        /// Values 0 to 6 follow declaration order; casting an integer outside that range gives an
        /// unnamed CommandType rather than an exception.
        /// </summary>
        [Description("Установка")] 
        Install = 0,

        [Description("Удаление")] 
        Uninstall = 1,

        [Description("Обновление")] 
        Upgrade = 2,

        [Description("Исправление")] 
        Patch = 3,

        [Description("Изменение состава")] 
        Reconfigure = 4,

        [Description("Выполнение скрипта")] 
        RunScript = 5,

        [Description("Выполнение программы")] 
        RunProgramm = 6
    };

    /// <summary>
    /// Cостояние инструментария до запуска диагностики
    /// </summary>
    public enum ConsoleState
    {
        /// <summary>
        /// No explicit values, so the members are numbered 0 to 6 in declaration order:
        /// LicensionChecking is 0 and the default, Unknow is 6. Inserting a member shifts every
        /// later value.
        /// </summary>
        [Description("Проверка лицензии на продукт...")]
        LicensionChecking,

        [Description("Лицензия получена")] 
        LicensionGetted,

        [Description("Ошибка получения лицензии")]
        LicensionFaulted,

        [Description("Проверка соединения с монитором...")]
        MonitorChecking,

        [Description("Успешное соединение с монитором")]
        MonitorFound,

        [Description("Невозможно соединиться с монитором")]
        MonitorNotFound,

        [Description("Неизвестое состояние")]
        Unknow,
    }

    /// <summary>
    /// Глобальная политика включения DEP
    /// </summary>
    public enum DepPolicy
    {
        [Description("Выключено")]
        o0 = 0,

        [Description("Включено для всех процессов")]
        o1 = 1,

        /// <summary>
        /// Here the third member is 3 and the fourth is 2, the reverse of
        /// SystemDiagnostic.DepPolicy, so the same integer maps to different members in the two
        /// enums; for example 2 gives o3 here but o2 there.
        /// </summary>
        [Description("Включено для всех процессов, за исключением определенных Администратором")]
        o2 = 3,

        [Description("Только для системных процессов и служб Windows")]
        o3 = 2
    }

    /// <summary>
    /// Настройки DEP системы, в файле boot.ini 
    /// </summary>
    public enum DepSystemPolicyType
    {
        /// <summary>
        /// Values 0 to 3 follow declaration order, so AlwaysOff is the default value.
        /// </summary>
        [Description("Выключен")]
        AlwaysOff = 0,

        [Description("Включен")]
        AlwaysOn = 1,

        [Description("Администратор может разрешить для некоторых файлов")]
        OptIn = 2,

        [Description("Администратор может запретить для некоторых файлов")]
        OptOut = 3
    }

    /// <summary>
    /// Уровень события в журнале событий
    /// </summary>
    public enum EventLevel
    {
        /// <summary>
        /// Undefined is -1, so default(EventLevel) is Info (0), not Undefined; a field of this type
        /// reads as Info until it is set.
        /// </summary>
        [Description("Не установлено")]
        Undefined = -1,

        [Description("Информация")] 
        Info = 0,

        [Description("Предупреждение")] 
        Warning = 1,

        [Description("Ошибка")] 
        Error = 2
    }

    /// <summary>
    /// Источник события, записанного в журнал ошибок
    /// </summary>
    public enum EventSource
    {
        [Description("Файловая система")] 
        Disk = 0,

        [Description("Файл")] 
        File = 1,

        [Description("Операционная система")] 
        System = 2,

        /// <summary>
        /// Hardware, Software and AgentService take no explicit value and continue after System,
        /// becoming 3, 4 and 5.
        /// </summary>
        [Description("Оборудование")] 
        Hardware,

        [Description("Программное обеспечение")] 
        Software,

        [Description("Служба Агента")] 
        AgentService
    }

    /// <summary>
    /// Тип события  изменения файла
    /// </summary>
    public enum FileWatcherEventType
    {
        /// <summary>
        /// Implicit numbering: None 0, Deleted 1, Renamed 2, Editing 3, SecurityChanged 4; None is
        /// the default.
        /// </summary>
        [Description("Нет")]
        None,

        [Description("Удален")]
        Deleted,

        [Description("Переименован")]
        Renamed,

        [Description("Изменен")]
        Editing,

        [Description("Смена прав доступа")]
        SecurityChanged
    }

    /// <summary>
    /// Fail is 0, so default(HaspErrors) is Fail rather than Success (4); Unknow is 5.
    /// </summary>
    public enum HaspErrors
    {
        [Description("Ошибка ключа защиты, возможно драйвер HASP не установлен.")]
        Fail = 0,

        [Description("Не обнаружена лицензия")]
        Unavailable = 1,

        [Description("Истек срок действия лицензии")]
        Expired = 2,

        [Description("Не обнаружен ключ защиты")]
        KeyNotFound = 3,

        [Description("Успешно")]
        Success = 4,

        [Description("Неизвестная ошибка")]
        Unknow = 5
    }


    /// <summary>
    /// Состояние клиентского компьютера, доступен/не доступен
    /// </summary>
    public enum HostState
    {
        /// <summary>
        /// Gray is -1 and Green is 0, so a HostState that was never set reads as Green.
        /// </summary>
        [Description("Недоступен")]
        Gray = -1,

        [Description("Доступен")]
        Green = 0
    }

    /// <summary>
    /// Two members with no display text: ILive is 0 and IChangeState is 1.
    /// </summary>
    public enum HostStateREGISTERMode
    {
        ILive,
        IChangeState
    }

    /// <summary>
    /// Причины необходимости рестарта системы
    /// </summary>
    public enum PendingRestartSource
    {
        [Description("Службы компонентов")]
        ComponentBasedServicing = 1,

        [Description("Windows Update")]
        WindowsUpdate = 2,

        [Description("Отложенное обновление файлов")]
        PendingFileRenameOperations = 3,

        [Description("Переименование компьютера")]
        RenameComputer = 4,

        [Description("Операции System Center")]
        SystemCenterConfigurationManager = 5,

        /// <summary>
        /// NoRestart is 0 although it is declared last, so default(PendingRestartSource) is
        /// NoRestart; the restart reasons are 1 to 5.
        /// </summary>
        [Description("Рестарт не нужен")]
        NoRestart = 0
    }

    /// <summary>
    /// Определение архитектуры видеопроцессора
    /// Win32_VideoController
    /// </summary>
    public enum VideoArchitecture
    { 
        /// <summary>
        /// Values are numeric codes with a gap from 12 to 160; casting an unlisted code such as 13
        /// yields an unnamed value, for which Enum.IsDefined returns false. There is no 0 member,
        /// so the default value is unnamed too.
        /// </summary>
        [Description("Другое")] Other = 1,
        [Description("Неизвестный тип")] Unknown = 2,
        [Description("CGA")] CGA = 3,
        [Description("EGA")] EGA = 4,
        [Description("VGA")] VGA = 5,
        [Description("SVGA")] SVGA = 6,
        [Description("MDA")] MDA = 7,
        [Description("HGC")] HGC = 8,
        [Description("MCGA")] MCGA = 9,
        [Description("8514A")] x8514A = 10,
        [Description("XGA")] XGA = 11,
        [Description("Linear Frame Buffer")] LinearFrameBuffer = 12,
        [Description("PC-98")] PC98 = 160
    }

    /// <summary>
    /// Определение доступности видеопроцессора
    /// Win32_VideoController
    /// </summary>
    public enum VideoAvailability
    {
        /// <summary>
        /// Codes 1 to 21 with no 0 member, so default(VideoAvailability) is not a named value.
        /// </summary>
        [Description("Другое")] Other = 1,
        [Description("Неизвестное состояние")] Unknown = 2,
        [Description("Работает")] RunningFullPower = 3,
        [Description("Предупреждения")] Warning = 4,
        [Description("Запущен тест")] InTest = 5,
        [Description("Неприменимо")] NotApplicable = 6,
        [Description("Выключен")] PowerOff = 7,
        [Description("Отключен")] OffLine = 8,
        [Description("Необязательный")] OffDuty = 9,
        [Description("Деградировавший")] Degraded = 10,
        [Description("Не установлен")] NotInstalled = 11,
        [Description("Ошибка установки")] InstallError = 12,
        [Description("Неизвестный режим экономии энергии")] PowerSaveUnknown = 13,
        [Description("Низкий режим экономии энергии")] PowerSaveLowPowerMode = 14,
        [Description("В режиме сна")] PowerSaveStandby = 15,
        [Description("Режим включения/выключения")] PowerCycle = 16,
        [Description("Предупредение в режиме экономии энергии")] PowerSaveWarning = 17,
        [Description("На паузе")] Paused = 18,
        [Description("Не готов")] NotReady = 19,
        [Description("Не сконфигурирован")] NotConfigured = 20,
        [Description("Переведён в пассивное состояние")] Quiesced = 21
    }

    /// <summary>
    /// Код ошибки из менеджера конфигурации видеопроцессора
    /// Win32_VideoController
    /// </summary>
    public enum VideoConfigManagerErrorCode
    {
        /// <summary>
        /// Codes 0 to 31 are contiguous, so any value in that range casts to a named member; o25
        /// and o26 carry the same text.
        /// </summary>
        [Description("Работает нормально")] o0 = 0,
        [Description("Неправильно сконфигурировано")] o1 = 1,
        [Description("Система не может загрузить драйверы")] o2 = 2,
        [Description("Драйвер поврежден или системе не хватает памяти")] o3 = 3,
        [Description("Работает некорректно, возможно поврежден драйвер")] o4 = 4,
        [Description("Драйвер требует ресурса, которым Windows не может управлять")] o5 = 5,
        [Description("Стартовая конфигурация конфликтует с другими устройствами")] o6 = 6,
        [Description("Невозможно выделить")] o7 = 7,
        [Description("Драйвер загружен для несуществующего устройства")] o8 = 8,
        [Description("Управляющая прошивка неправильно сообщает о ресурсах для устройства")] o9 = 9,
        [Description("Устройство не может запуститься")] o10 = 10,
        [Description("Устройство повреждено")] o11 = 11,
        [Description("Это устройство не может найти достаточно свободных ресурсов")] o12 = 12,
        [Description("Windows не может проверить ресурсы этого устройства")] o13 = 13,
        [Description("Устройство не может работать должным образом, пока компьютер не будет перезагружен")] o14 = 14,
        [Description("Устройство не работает должным образом из-за возможной проблемы повторного перечисления")] o15 = 15,
        [Description("Windows не может определить все ресурсы, которые использует это устройство")] o16 = 16,
        [Description("Устройство запрашивает неизвестный тип ресурса")] o17 = 17,
        [Description("Необходимо переустановить драйвер")] o18 = 18,
        [Description("Сбой при использовании загрузчика VxD")] o19 = 19,
        [Description("Реестр может быть поврежден")] o20 = 20,
        [Description("Сбой системы. Если изменение драйвера устройства неэффективно, см. Документацию по аппаратному обеспечению. Windows удаляет устройство")] o21 = 21,
        [Description("Устройство отключено")] o22 = 22,
        [Description("Сбой системы: попробуйте изменить драйвер для этого устройства. Если это не работает, обратитесь к документации по оборудованию")] o23 = 23,
        [Description("Устройство отсутствует, не работает должным образом или не установлены все его драйверы")] o24 = 24,
        [Description("Windows все еще настраивает устройство")] o25 = 25,
        [Description("Windows все еще настраивает устройство")] o26 = 26,
        [Description("Устройство не имеет правильной конфигурации журнала")] o27 = 27,
        [Description("Драйверы устройства не установлены")] o28 = 28,
        [Description("Устройство отключено. Прошивка устройства не обеспечила необходимые ресурсы")] o29 = 29,
        [Description("Устройство использует ресурс IRQ, который использует другое устройство")] o30 = 30,
        [Description("Это устройство не работает должным образом, потому что Windows не может загрузить драйверы, необходимые для этого устройства")] o31 = 31
    }

    /// <summary>
    /// Определение типа памяти видеопроцессора
    /// Win32_VideoController
    /// </summary>
    public enum VideoMemoryType
    {
        /// <summary>
        /// Codes 1 to 13; as in the other video enums there is no 0 member, so the default value is
        /// unnamed.
        /// </summary>
        [Description("Другое")] Other = 1,
        [Description("Неизвестный тип")] Unknown = 2,
        [Description("VRAM")] VRAM = 3,
        [Description("DRAM")] DRAM = 4,
        [Description("SRAM")] SRAM = 5,
        [Description("WRAM")] WRAM = 6,
        [Description("EDORAM")] EDORAM = 7,
        [Description("Burst Synchronous DRAM")] BurstSynchronousDRAM = 8,
        [Description("Pipelined Burst SRAM")] PipelinedBurstSRAM = 9,
        [Description("CDRAM")] CDRAM = 10,
        [Description("3DRAM")] x3DRAM = 11,
        [Description("SDRAM")] SDRAM = 12,
        [Description("SGRAM")] SGRAM = 13
    }

    /// <summary>
    /// Наличие сторожа на клиентских компьютерах, сторож = процессор + его менеджер + всякие логгеры
    /// </summary>
    public enum WatchServiceStatus
    {
        /// <summary>
        /// Stopped is 0 although it is declared second, so default(WatchServiceStatus) is Stopped.
        /// </summary>
        Watching = 1,
        Stopped = 0
    }

    /// <summary>
    /// InstallationWatcherService is 0 and FileWatcherService is 1; neither has display text.
    /// </summary>
    public enum WatcherService
    {
        InstallationWatcherService = 0,
        FileWatcherService = 1
    }

    /// <summary>
    /// Приоритет сообщения (очередь обработки)
    /// </summary>
    public enum Priority
    {
        /// <summary>
        /// Очередь MonitorMessageDispatcherH
        /// </summary>
        [Description("MonitorMessageDispatcherH")]
        High = 0,

        /// <summary>
        /// Очередь MonitorMessageDispatcherM
        /// </summary>
        [Description("MonitorMessageDispatcherM")]
        Medium = 1,

        /// <summary>
        /// Очередь MonitorMessageDispatcherL
        /// </summary>
        [Description("MonitorMessageDispatcherL")]
        Low = 2
    }

    /// <summary>
    /// SDInfo and SystemLogTab are both 0, so a value of 0 cannot tell them apart and ToString on
    /// it may return either name; the other values are not contiguous (1, 13, 14, 15, 20, 24).
    /// </summary>
    public enum ReferencePoints
    {
        [Description("Начало")] SDInfo = 0,
        [Description("Внимание")] WarningTab = 1,

        [Description("7.2. Идентификационные данные")]
        IDTab = 13,

        [Description("7.3. Сведения об ОС")] OSTab = 14,
        [Description("7.4. Сведения об окружении")] EnvTab = 15,
        [Description("7.5. Сведения об оборудовании")] HardTab = 20,
        [Description("7.8. Файловая система")] FileTab = 24,
        [Description("Журналы Windows")] SystemLogTab = 0
    }

    /// <summary>
    /// Connected is 0 and therefore the default value; Unknow is 2.
    /// </summary>
    public enum ServiceConnectState
    {
        Connected = 0,
        Disconnected = 1,
        Unknow = 2
    }

    /// <summary>
    /// Implicit values 0 to 7 in declaration order, MSI first and EMPTY last; reordering the
    /// members changes every value's number.
    /// </summary>
    public enum StorageItemType
    {
        [Description("Дистрибутив")] MSI,
        [Description("Обновление")] MSP,
        [Description("Скрипт PowerShell")] PS1,
        [Description("Скрипт VB")] VBS,
        [Description("Выполняемый файл")] EXE,
        [Description("Сценарий установки")] SCN,
        [Description("Трансформ установки")] MST,
        [Description("Пустой элемент")] EMPTY
    }

    /// <summary>
    /// Роль компьютера в сети
    /// </summary>
    public enum SystemConfiguration
    {
        /// <summary>
        /// Same six values and texts as SystemDiagnostic.SystemConfiguration, but the two are
        /// separate types, so converting between them needs a cast through int.
        /// </summary>
        [Description("Рабочая станция")] o0 = 0,
        [Description("Рабочая станция в составе домена")] o1 = 1,
        [Description("Сервер")] o2 = 2,
        [Description("Сервер в составе домена")] o3 = 3,
        [Description("Резервный контроллер домена")] o4 = 4,
        [Description("Основной контроллер домена")] o5 = 5
    }
}
