/*
 * Takes an executable path and an output directory as the two command-line arguments, looks up the
 * app's version through the version service, then saves it to that directory.
 */
using System;
using System.Threading.Tasks;
using Welletec.Coredump.VersionGetter.Console.Models;
using Welletec.Coredump.VersionGetter.Console.Service;
using Welletec.Coredump.VersionGetter.Console.Service.Impl;

class Program
{
    static async Task Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("There are not enough arguments");
            // Any count other than two, even more, ends the process with code -1.
            Environment.Exit(-1);
        }


        var versionInfo = new InfoForVersion
        {
            AppExecutablePath = args[0],
            OutputDirectoryPath = args[1],
        };

        IVersionService versionService = new VersionServiceImpl();

        var appVersion = await versionService.GetAppVersionAsync(versionInfo.AppExecutablePath);
        await versionService.SaveVersionContentToFileAsync(versionInfo.OutputDirectoryPath, appVersion);

    }
}
