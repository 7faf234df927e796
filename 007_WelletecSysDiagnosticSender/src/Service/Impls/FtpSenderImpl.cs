/*
 * Uploads the contents of a temporary directory to a fixed FTP server, choosing login credentials
 * by the running operating system. Send returns true on success. On failure it logs the exception
 * and returns false, so no FTP error is thrown to callers.
 */
using System.Net.Security;

using FluentFTP;

using Welletec.Coredump.Sender.Models;
using Welletec.SysDiagnostic.Sender.Models;

namespace Welletec.SysDiagnostic.Sender.Service.Impls;

/// <summary>
/// Implementation of <see cref="IBaseSender{T}"/>.
/// </summary>
internal class FtpSenderImpl : IBaseSender<TemporaryDirectory> {
    private static readonly Serilog.ILogger Logger = Log.ForContext<FtpSenderImpl>();

    private const string Host = "reports.example";

    private const int Port = 21;

    private const int ConnectTimeoutMs = 20_000;
    private const int DataTimeoutMs = 20_000;
    private const int ReadTimeoutMs = 20_000;

    /// <summary>
    /// CurrentOs selects the entry, and every non-Windows system maps to the Linux entry.
    /// </summary>
    private static readonly Dictionary<OsKind, (string Username, string Password)> Credentials = new()
    {
        [OsKind.Windows] = (Username: "reporter", Password: "<FTP_PASSWORD_WINDOWS>"),
        [OsKind.Linux] = (Username: "reporter_linux", Password: "<FTP_PASSWORD_LINUX>"),
    };

    private static OsKind CurrentOs => OperatingSystem.IsWindows() 
        ? OsKind.Windows 
        : OsKind.Linux;

    /// <inheritdoc />
    public bool Send(TemporaryDirectory source, string target) {
        Logger.Debug("Sending the userdata to the ftp server");

        try {
            using var client = CreateClient(ConnectTimeoutMs);

            Logger.Information("FTP: create connect");
            // AutoConnect lets FluentFTP work out a connection profile instead of using fixed
            // protocol settings.
            client.AutoConnect();
            Logger.Information("FTP: connect");

            // Update mode uploads local files and does not delete remote files that are missing
            // locally.
            client.UploadDirectory(
                source.DirInfo.FullName,
                target,
                FtpFolderSyncMode.Update);
            Logger.Information("FTP: upload done");

            // This is reached only on success; on failure the using declaration still disposes the
            // client.
            client.Disconnect();
            return true;
        } catch (Exception ex) {
            Logger.Error(ex, "FTP upload failed for {Host}", Host);
            return false;
        }
    }

    private static FtpClient CreateClient(int connectTimeoutMs) {
        var (username, password) = Credentials[CurrentOs];
        var client = new FtpClient(Host, username, password);
        client.Port = Port;
        client.Config.ConnectTimeout = connectTimeoutMs;
        client.Config.DataConnectionConnectTimeout = DataTimeoutMs;
        client.Config.ReadTimeout = ReadTimeoutMs;
        // A server certificate is accepted only when the TLS check reported no policy errors.
        client.ValidateCertificate += (_, e) => e.Accept = e.PolicyErrors == SslPolicyErrors.None;
        return client;
    }

    private enum OsKind { Windows, Linux }

}
