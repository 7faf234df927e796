/*
 * Gathers the data for one crash into a temporary directory. It reads and validates the
 * coredumpctl JSON and checks that the executable and core storage exist. It then writes an
 * anonymized copy of the JSON, copies the matching dump message file, and writes version and
 * system info files, build IDs and application logs. The result is a relative destination path.
 * Any ValidationException raised along the way stops the steps that follow and turns the result
 * into an empty string.
 */
using Welletec.Coredump.Sender.Models;
using Welletec.Coredump.Sender.Utils;
using Serilog;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Welletec.Coredump.Sender.Service.Impls
{
    internal partial class UserDataCollectorImpl : IUserDataCollector<TemporaryDirectory>
    {
        static readonly ILogger _logger = Log.ForContext<UserDataCollectorImpl>();
        private readonly ISystemInfoProxy _systemInfoProxy;
        private readonly IBuildIdGetter _buildIdGetter;
        private readonly IAppLogService _appLogService;
        private readonly IDataAnonymizer _dataAnonymizer;

        public UserDataCollectorImpl(ISystemInfoProxy systemInfoProxy, IBuildIdGetter buildIdGetter, IAppLogService appLogService, IDataAnonymizer dataAnonymizer)
        {
            _systemInfoProxy = systemInfoProxy;
            _buildIdGetter = buildIdGetter;
            _appLogService = appLogService;
            _dataAnonymizer = dataAnonymizer;
        }

        /// <summary>
        /// For a temporary directory "/tmp/x/run1", ProcName "app" and PID "123", the result is
        /// "x/app/run1_pid-123". Only ValidationException is caught here; other exceptions
        /// propagate to the caller.
        /// </summary>
        public async Task<string> CollectUserDataAsync(TemporaryDirectory temporaryDirectory, string coredumpJsonPath)
        {
            try
            {
                var coredumpctlInfo = CoredumpctlParser.ReadAndValidateCoredumpctlInfo(coredumpJsonPath);
                // Validation runs before the anonymization below, so the "-v" check sees the raw
                // command line.
                ValidateExe(coredumpctlInfo);
                await ProcessCoredumpJson(coredumpctlInfo, temporaryDirectory.DirInfo, coredumpJsonPath);
                ProcessCoredumpMessageTxt(coredumpJsonPath, temporaryDirectory.DirInfo, coredumpctlInfo.PID);
                await ProcessAppVersion(coredumpctlInfo.Executable, temporaryDirectory.DirInfo);
                await ProcessSystemInfo(Path.Combine(temporaryDirectory.ToString(), "system_info.json"));
                await _buildIdGetter.MakeBuildIds(coredumpctlInfo, temporaryDirectory);
                ProcessAppLogs(coredumpctlInfo, temporaryDirectory.DirInfo);
                return Path.Combine(temporaryDirectory.DirInfo.Parent.Name, coredumpctlInfo.ProcName, $"{temporaryDirectory.DirInfo.Name}_pid-{coredumpctlInfo.PID}");
            }
            catch (ValidationException ex)
            {
                _logger.Error("Error while validating user data: " + ex.Message);
                return string.Empty;
            }
        }

        private static async Task ProcessAppVersion(string executablePath, DirectoryInfo temporaryDirectory)
        {
            await AppVersionServiceImpl.MakeVersionFile(executablePath, temporaryDirectory.FullName);
        }

        private async Task ProcessSystemInfo(string toSystemInfoFilePath)
        {
            await _systemInfoProxy.WriteSystemReportToFile(toSystemInfoFilePath);
        }

        /// <summary>
        /// A command line ending in "-v" is rejected; according to the exception text, such a dump
        /// was produced by this program itself.
        /// </summary>
        private static void ValidateExe(CoredumpctlInfo coredumpctlInfo)
        {
            if (!File.Exists(coredumpctlInfo.Executable))
            {
                throw new ValidationException("Executable " + coredumpctlInfo.Executable + " file not found.");
            }
            if (!File.Exists(coredumpctlInfo.Storage))
            {
                throw new ValidationException("Storage " + coredumpctlInfo.Storage + " file not found.");
            }
            if (coredumpctlInfo.CommandLine.EndsWith("-v"))
            {
                throw new ValidationException("Highly likely, that the dump was created by myself. CommandLine: " + coredumpctlInfo.CommandLine);
            }
        }

        private async Task ProcessCoredumpJson(CoredumpctlInfo coredumpctlInfo, DirectoryInfo temporaryDirectory, string coredumpJsonPath)
        {
            // CommandLine is replaced on the shared coredumpctlInfo object, so every later step
            // sees only the anonymized value.
            coredumpctlInfo.CommandLine = _dataAnonymizer.AnonymizeUserData(coredumpctlInfo.CommandLine);
            // The copy keeps the original JSON file name inside the temporary directory.
            await CoredumpctlParser.WriteCoredumpctlInfoToFile(
                Path.Combine(temporaryDirectory.FullName, Path.GetFileName(coredumpJsonPath)), coredumpctlInfo);
        }

        private void ProcessAppLogs(CoredumpctlInfo coredumpctlInfo, DirectoryInfo temporaryDirectory)
        {
            try
            {
                // A ValidationException here, including a bad timestamp from GetCrashTime, is
                // logged and does not fail the collection.
                _appLogService.FindAndCopyLogs(coredumpctlInfo.PID, temporaryDirectory.FullName, GetCrashTime(coredumpctlInfo));
            }
            catch (ValidationException ex)
            {
                _logger.Error("Error while processing app logs: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// For "coredumpinfo_1-2_3_pid-7.json", the lazy group captures "1-2_3". The ".." then
        /// steps from the JSON file to its folder to find "dumpmessage_1-2_3_pid-7.txt", which is
        /// copied over any existing copy.
        /// </summary>
        private static void ProcessCoredumpMessageTxt(string coredumpJsonPath, DirectoryInfo temporaryDirectory, string PID)
        {
            var match = DateInPathRegex().Match(coredumpJsonPath);
            if (match.Success && match.Groups.Count > 1)
            {
                var dumpMessageTxt = new FileInfo(
                    Path.Combine(coredumpJsonPath, "..", $"dumpmessage_{match.Groups[1].Value}_pid-{PID}.txt"));
                dumpMessageTxt.CopyTo(Path.Combine(temporaryDirectory.FullName, dumpMessageTxt.Name), true);
                return;
            }
            // A path without the expected name pattern throws a ValidationException, which ends
            // CollectUserDataAsync with an empty result.
            throw new ValidationException("Could'nt find valid filename of coredumpinfo file. Path: " + coredumpJsonPath);
        }

        private static DateTime GetCrashTime(CoredumpctlInfo coredumpctlInfo)
        {
            if (long.TryParse(coredumpctlInfo.Timestamp, out var timestamp))
                return DateTimeOffset.FromUnixTimeMilliseconds(timestamp / 1000).LocalDateTime;
            throw new ValidationException("Failed to parse timestamp: " + coredumpctlInfo.Timestamp + ".");
        }

        [GeneratedRegex(@"coredumpinfo_([\d\-_]+?)_pid", RegexOptions.Compiled)]
        private static partial Regex DateInPathRegex();
    }
}
