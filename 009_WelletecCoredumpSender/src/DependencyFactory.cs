/*
 * Builds the sender's services from concrete implementations, wiring a build-id getter, an app-log
 * service and a command-line anonymizer into the user-data collector. Each call returns new
 * instances, so callers share no state through this factory.
 */
using Welletec.Coredump.Sender.Service;
using Welletec.Coredump.Sender.Service.Impls;
using Welletec.Coredump.Sender.Models;

namespace Welletec.Coredump.Sender;

public static class DependencyFactory
{
    internal static IBuildIdGetter CreateBuildIdGetter()
    {
        return new BuildIdGetterImpl(new GdbSharedLibraryProxy());
    }

    internal static IDataAnonymizer CreateDataAnonymizer()
    {
        return new CommandLineAnonymizer();
    }
    internal static IAppLogService CreateAppLogService()
    {
        return new AppLogServiceImpl();
    }

    /// <summary>
    /// The caller supplies the system-info proxy; the other three collaborators are made fresh by
    /// the factory methods above.
    /// </summary>
    public static IUserDataCollector<TemporaryDirectory> CreateDataCollector(ISystemInfoProxy systemInfoProxy)
    {
        return new UserDataCollectorImpl(systemInfoProxy, CreateBuildIdGetter(), CreateAppLogService(), CreateDataAnonymizer());
    }

    public static ISystemInfoProxy CreateSystemInfoProxy()
    {
        return new LocalSystemInfoProxy(new SystemInfoServiceImpl());
    }

    public static IBaseSender<TemporaryDirectory> CreateSender()
    {
        return new FtpSenderImpl();
    }
}
