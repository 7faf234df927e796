/*
 * Takes one argument, the path of a coredump JSON file, collects user data into a temporary
 * directory keyed by agent id and current time, then sends it; IO and validation exceptions are
 * logged instead of propagating.
 */
using Welletec.Coredump.Sender;
using Welletec.Coredump.Sender.Models;
using Welletec.Coredump.Sender.Service;
using Welletec.Coredump.Sender.Utils;
using System.ComponentModel.DataAnnotations;
using Serilog;

class Program
{
    static async Task Main(string[] args)
    {
        LoggingConfig.ConfigureForSender();

        // Any count other than exactly one argument exits with code -1 before any dependency is
        // created.
        if (args.Length != 1)
        {
            Log.Error("There are not enough arguments");
            Environment.Exit(-1);
        }


        string coredumpJsonPath = args[0];
        var systemInfo = DependencyFactory.CreateSystemInfoProxy();
        var dataCollector = DependencyFactory.CreateDataCollector(systemInfo);
        var sender = DependencyFactory.CreateSender();

        try
        {
            // The agent id is obtained by blocking on Result, and the directory is disposed
            // whenever the block exits, including the early return.
            using (var temporaryDirectory = new TemporaryDirectory(systemInfo.GetAgentId().Result, DateTime.Now))
            {
                var targetDirectory = await dataCollector.CollectUserDataAsync(temporaryDirectory, coredumpJsonPath);

                // The collector signals failure with an empty string, so nothing is sent in that
                // case.
                if (targetDirectory == string.Empty)
                {
                    Log.Error("There are errors while collecting user data, couldn't send coredump from " + coredumpJsonPath);
                    return;
                }

                Log.Information("Target directory: {TargetDir}", targetDirectory);

                sender.Send(temporaryDirectory, targetDirectory);
            }
        }
        catch (IOException ex)
        {
            Log.Error("IOException: " + ex.Message);
        }
        catch (ValidationException ex)
        {
            Log.Error("Validation error: " + ex.Message);
        }

    }
}
