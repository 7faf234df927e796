using Welletec.Coredump.Sender.Models;
using Welletec.Coredump.Sender.Service.Impls;
using Welletec.SysDiagnostic.Sender.Service;
using Welletec.SysDiagnostic.Sender.Service.Collectors;
using Welletec.SysDiagnostic.Sender.Service.Collectors.Impls;
using Welletec.SysDiagnostic.Sender.Service.Impls;

namespace Welletec.SysDiagnostic.Sender;

/// <summary>
/// Builds the service graph by hand, choosing the Linux or Windows implementations by platform.
/// </summary>
public static class DependencyFactory
{
    /// <summary>
    /// On Windows the agent id comes from the crash JSON (a fresh one without it).
    /// </summary>
    public static IIdentificationProvider GetUUIDProvider(string? crashJsonPath = null) =>
        OperatingSystem.IsWindows()
            ? new WindowsIdentificationProvider(crashJsonPath)
            : new LinuxIdentificationProvider();

    /// <summary>
    /// The system info proxy of the earlier sender (Welletec.Coredump.Sender), same agent id files.
    /// </summary>
    public static Welletec.Coredump.Sender.Service.ISystemInfoProxy CreateSystemInfoProxy() =>
        Welletec.Coredump.Sender.DependencyFactory.CreateSystemInfoProxy();

    internal static ISystemInfoService CreateSystemInfoService(IIdentificationProvider identificationProvider)
    {
        IOsSpecificCollector? osSpecificCollector = OperatingSystem.IsWindows() ? new WindowsSystemInfoCollector() : null;
        IOsEnricher osEnricher = OperatingSystem.IsLinux() ? new LinuxEnricher() : new NoOpEnricher();
        return new SystemInfoServiceImpl(new CommonInfoCollector(), osSpecificCollector, osEnricher,
            identificationProvider, new SystemInfoAnonymizer());
    }

    internal static IAppLogService CreateAppLogService() =>
        OperatingSystem.IsWindows() ? new WindowsAppLogServiceImpl() : new AppLogServiceImpl();

    internal static Welletec.Coredump.Sender.Service.IBuildIdGetter CreateBuildIdGetter() =>
        new BuildIdGetterImpl(new GdbSharedLibraryProxy());

    internal static IAnonymizer CreateCommandLineAnonymizer() => new CommandLineAnonymizer();

    internal static IAnonymizer CreateFileAnonymizer() => new ProprietaryFileAnonymizer();

    public static IBaseSender<TemporaryDirectory> CreateSender() => new FtpSenderImpl();
}
