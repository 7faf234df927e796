/*
 * Uploads the contents of a temporary directory to a fixed FTP server under the given remote path.
 * Connect, data-connection and read timeouts are 20 seconds; errors are logged rather than thrown,
 * and the client is disconnected in every case.
 */
using System;
using System.Net.Security;
using FluentFTP;
using Welletec.Coredump.Sender.Models;

namespace Welletec.Coredump.Sender.Service.Impls
{
    internal class FtpSenderImpl : IBaseSender<TemporaryDirectory>
    {
        private const int FTP_TIMEOUT_MS = 20000;

        public void Send(TemporaryDirectory source, string target)
        {
            _logger.Debug("Sending the userdata to the ftp server");
            using var client = new FtpClient("reports.example", "ftp_user", "<FTP_PASSWORD>");
            client.Port = 21;
            client.Config.ConnectTimeout = FTP_TIMEOUT_MS;
            client.Config.DataConnectionConnectTimeout = FTP_TIMEOUT_MS;
            client.Config.ReadTimeout = FTP_TIMEOUT_MS;
            // The certificate callback accepts a server certificate only when it has no policy
            // errors.
            client.ValidateCertificate += (control, e) => { e.Accept = e.PolicyErrors == SslPolicyErrors.None; };

            try
            {
                // AutoConnect tries connection settings in turn until one works.
                client.AutoConnect();
                _logger.Information($"FTP: connect");
                // Update mode with Skip leaves files already on the server untouched.
                client.UploadDirectory(source.DirInfo.FullName, target, FtpFolderSyncMode.Update, FtpRemoteExists.Skip);
                _logger.Information($"FTP: upload");
            }
            catch (Exception ex)
            {
                _logger.Error($"FTP error: {ex.Message}");
            }
            finally
            {
                client.Disconnect();
            }
        }

        private readonly Serilog.ILogger _logger = Serilog.Log.ForContext<FtpSenderImpl>();
    }
}
