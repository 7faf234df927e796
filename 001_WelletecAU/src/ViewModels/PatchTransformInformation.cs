/*
 * A view model for one patch transform that ties server metadata to a file in the user's local
 * update cache and derives the download status from that file's size. Setting Transform fixes
 * LocalPath, and setting PatchLenght or BytesDownloaded re-derives OperationStatus. Reaching the
 * full length starts an Authenticode check of the file. DownloadPatch streams the file through
 * HTTPCommands, whose progress events feed BytesDownloaded, and InstallPatch hands the object to
 * MSIFunctions.InstallPatch, which writes status and log back into it. PatchCode must be set
 * before Transform, because LocalPath depends on it.
 */
using Welletec.AU.Models;
using Welletec.AU.Models.HTTP;
using Welletec.AU.Models.MSI;
using Welletec.AU.Models.PatchInformationCollection;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Deployment.WindowsInstaller.Package;
using System;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO;
using System.Timers;
using NLog;
using System.Net.Sockets;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;


namespace Welletec.AU.ViewModels
{
    /// <summary>
    /// Most properties raise change notifications by hand, and several setters change files on
    /// disk, so the order of assignments matters.
    /// </summary>
    public class PatchTransformInformation : ObservableObject
    {
        public string TargetProductName { get; set; }
        public string PatchName { get; set; }
        public string PatchCode { get; set; }
        public string NameId { get; set; }
        public Version Version { get; set; }
        /// <summary>
        /// Backing field for Transform, read by DownloadPatch for the download URL.
        /// </summary>
        private TransformInformation _Transform;
        /// <summary>
        /// Setting it fixes LocalPath in the user's update cache and asks the server for the
        /// patch's readme; PatchCode must be set first.
        /// </summary>
        public TransformInformation Transform
        {
            get { return _Transform; }
            set
            {
                _Transform = value;
                // The cache is per user:
                // LocalApplicationData\Welletec.AU.UpdatesCache\PatchCode\file name, where the
                // file name is the last segment of Filename.
                string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welletec.AU.UpdatesCache");
                LocalPath = Path.Combine(cache, PatchCode, Path.GetFileName(value.Filename));
                if (!Directory.Exists(cache)) Directory.CreateDirectory(cache);
                // A file already in the cache sets IsNotificationSended.
                if (File.Exists(LocalPath)) IsNotificationSended = true;
                OnPropertyChanged(nameof(LocalPath));
                // Asks the server for a readme name; a non-empty answer becomes a URL next to the
                // patch file.
                string PDFFile = HTTPCommands.GetPatchReadmeURI(value.Filename);
                if (!string.IsNullOrEmpty(PDFFile))
                {
                    ReadmePDFExist = true;
                    // Replaces the file name, segment 6 of "scheme://host/patchstorage/a/b/file".
                    ReadmePDF = value.Filename.Replace(value.Filename.Split('/')[6], PDFFile);
                }
            }
        }
        public string Comment { get; set; }
        public string LocalPath { get; set; }
        private long _PatchLenght;
        public long PatchLenght
        {
            get { return _PatchLenght; }
            set
            {
                _PatchLenght = value;
                OnPropertyChanged(nameof(PatchLenght));
                PathLenghtText = FormatBytes(value);
                OnPropertyChanged(nameof(PathLenghtText));
                // Re-reads the cached file size, which re-derives OperationStatus against the new length.
                BytesDownloadedRefresh();
            }
        }
        public string PathLenghtText { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsNotificationSended { get; set; }
        /// <summary>
        /// Stays Unknown until a file size or a download sets it.
        /// </summary>
        private PatchOperationStatus _OperationStatus = PatchOperationStatus.Unknown;
        public PatchOperationStatus OperationStatus
        {
            get { return _OperationStatus; }
            set
            {
                _OperationStatus = value;
                // The marker path exists only when LocalPath is set; without a path,
                // DownloadComplete deletes nothing.
                string marker = LocalPath == null ? null : Path.Combine(Path.GetDirectoryName(LocalPath), ".downloadprogress");
                // Entering DownloadRunning prepares the cache folder, an empty target file and a
                // ".downloadprogress" marker shared by the files of the PatchCode folder.
                if (value == PatchOperationStatus.DownloadRunning)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LocalPath));
                    // A partial file that already exists is kept rather than truncated.
                    if (!File.Exists(LocalPath)) File.WriteAllBytes(LocalPath, new byte[] { });
                    if (!File.Exists(marker)) File.WriteAllBytes(marker, new byte[] { 0x1 });
                }
                else if (value == PatchOperationStatus.DownloadComplete && marker != null && File.Exists(marker))
                    File.Delete(marker);
                OnPropertyChanged(nameof(OperationStatus));
            }
        }
        private PatchSignCheckStatus _SignatuireStatus = PatchSignCheckStatus.Unknown;
        public PatchSignCheckStatus SignatuireStatus
        {
            get { return _SignatuireStatus; }
            set { SetProperty(ref _SignatuireStatus, value); }
        }
        /// <summary>
        /// Shows the Russian for "checking..." until GetSignature replaces it.
        /// </summary>
        private string _SignatuireInfo = "проверяем...";
        public string SignatuireInfo
        {
            get { return _SignatuireInfo; }
            set { SetProperty(ref _SignatuireInfo, value); }
        }
        private bool _ReadmePDFExist;
        public bool ReadmePDFExist
        {
            get { return _ReadmePDFExist; }
            set { SetProperty(ref _ReadmePDFExist, value); }
        }
        private string _ReadmePDF;
        public string ReadmePDF
        {
            get { return _ReadmePDF; }
            set { SetProperty(ref _ReadmePDF, value); }
        }
        private string _InstallLogFileName = "";
        public string InstallLogFileName
        {
            get { return _InstallLogFileName; }
            set 
            {
                _InstallLogFileName = value;
                OnPropertyChanged(nameof(PatchTransformInformation.InstallLogFileName));
            }
        }
        private string _OperationErrorMessage;
        public string OperationErrorMessage
        {
            get { return _OperationErrorMessage; }
            set { SetProperty(ref _OperationErrorMessage, value); }
        }
        /// <summary>
        /// Set only from the BytesDownloaded setter.
        /// </summary>
        public double BytesDownloadedPercentage { get; set; }
        private long _BytesDownloaded;
        public long BytesDownloaded
        {
            get { return _BytesDownloaded; }
            set
            {
                _BytesDownloaded = value;
                OnPropertyChanged(nameof(BytesDownloaded));
                // While a download runs, progress updates only the count and percentage; the
                // status is settled after the download ends.
                if (OperationStatus != PatchOperationStatus.DownloadRunning)
                {
                    if (value == 0) OperationStatus = PatchOperationStatus.DownloadNone;
                    // Equal to the full length counts as complete and triggers the signature
                    // check; smaller counts as partial; larger leaves the status unchanged.
                    else if (PatchLenght == value)
                    {
                        OperationStatus = PatchOperationStatus.DownloadComplete;
                        SignatuireStatus = PatchSignCheckStatus.Unknown;
                        GetSignature(LocalPath);
                    }
                    else if (PatchLenght > value) OperationStatus = PatchOperationStatus.DownloadPartialComplete;
                }
                // With a known length, 512 of 2048 bytes gives 25. A length of 0 shows 0.01
                // instead of dividing by zero.
                BytesDownloadedPercentage = PatchLenght > 0 ? value * 100d / PatchLenght : 0.01;
                OnPropertyChanged(nameof(BytesDownloadedPercentage));
            }
        }

        private bool _IsSelected;
        public bool IsSelected 
        {
            get { return _IsSelected; }
            set
            {
                _IsSelected = value;
                OnPropertyChanged(nameof(PatchTransformInformation.IsSelected));
            }
        }
        /// <summary>
        /// Reads the size of the file at LocalPath, 0 when there is none.
        /// </summary>
        public void BytesDownloadedRefresh()
        {
            BytesDownloaded = LocalPath != null && File.Exists(LocalPath) ? new FileInfo(LocalPath).Length : 0L;
        }

        private static string FormatBytes(long bytes)
        {
            string[] Suffix = { "Гб", "Мб", "Кб", "б" };
            // Starts at 1024^3 for gigabytes and is divided by 1024 for each smaller suffix.
            long unit = (long)Math.Pow(1024, Suffix.Length - 1);
            foreach (var t in Suffix)
            {
                // The largest unit the value exceeds: 1536 bytes gives "1,5 Кб".
                if (bytes > unit) return $"{decimal.Divide(bytes, unit):##.##} {t}";
                unit = unit / 1024;
            }
            // Only values of 1 byte or less reach here.
            return "0 байтов";
        }

        /// <summary>
        /// Authenticode check through Windows PowerShell; a valid signature must be the maker's.
        /// </summary>
        private void GetSignature(string FileName)
        {
            try
            {
                // Throws when PowerShell or the file is not available, which lands in the catch
                // below.
                var (valid, signed) = GetAuthenticodeSignature(FileName);
                if (!valid)
                {
                    SignatuireStatus = PatchSignCheckStatus.SignatureFailed;
                    // Russian text meaning "invalid." when a signer exists, otherwise "not found."
                    SignatuireInfo = signed ? "недействительна." : "не обнаружена.";
                }
                else
                {
                    // Reads the signer certificate embedded in the signed file.
                    X509Certificate2 x509v2 = new X509Certificate2(X509Certificate.CreateFromSignedFile(FileName));
                    // The first Subject component without "CN=": "CN=WELLETEC JSC, O=..." gives "WELLETEC JSC",
                    // the only name that counts as the maker's.
                    string X509DN = x509v2.Subject.Split(',')[0].Trim().Substring(3);
                    SignatuireInfo = X509DN;
                    // Any other signer, even with a valid signature, gets SignatureNotWelletec.
                    SignatuireStatus = X509DN == "WELLETEC JSC" ? PatchSignCheckStatus.SignatureOK : PatchSignCheckStatus.SignatureNotWelletec;
                }
            }
            catch
            {
                // Any failure during the check is reported the same way as a missing signature.
                SignatuireStatus = PatchSignCheckStatus.SignatureFailed;
                SignatuireInfo = "не обнаружена.";
            }
        }

        /// <summary>
        /// Whether the file's signature is valid, and whether it has a signer at all. Apart, so
        /// that a missing PowerShell fails inside GetSignature's catch.
        /// </summary>
        private static (bool Valid, bool Signed) GetAuthenticodeSignature(string FileName)
        {
            using (PowerShell scriptInvoker = PowerShell.Create())
            {
                // The path is escaped for a single-quoted PowerShell literal, so a quote in a file
                // name cannot end the string. The first output object is taken as the Signature.
                Signature signature = (Signature)scriptInvoker.AddScript($"Get-AuthenticodeSignature -LiteralPath '{CodeGeneration.EscapeSingleQuotedStringContent(FileName)}'").Invoke()[0].BaseObject;
                return (signature.Status == SignatureStatus.Valid, signature.SignerCertificate != null);
            }
        }

        public System.Threading.CancellationTokenSource DownloadCancellationTokenSource { get; set; }

        /// <summary>
        /// Downloads the patch to LocalPath, resuming after the bytes already there, until done or cancelled.
        /// </summary>
        public async void DownloadPatch()
        {
            OperationStatus = PatchOperationStatus.DownloadRunning;
            // Creates a new source for each download and exposes it, so other code can cancel this
            // run.
            DownloadCancellationTokenSource = new System.Threading.CancellationTokenSource();
            await Task.Run(() =>
            {
                HTTPCommands httpcommands = new HTTPCommands();
                // Progress events arrive on the worker thread and set BytesDownloaded there.
                httpcommands.OnDownloadProgressChanged += HttpCommands_OnDownloadProgressChanged;
                httpcommands.GetPatch(Transform.Filename, LocalPath, DownloadCancellationTokenSource.Token);
            }, DownloadCancellationTokenSource.Token);
            // Status must leave DownloadRunning first so this refresh can mark the file complete or partial.
            OperationStatus = PatchOperationStatus.DownloadNone;
            BytesDownloadedRefresh();
        }

        /// <summary>
        /// Installs the downloaded patch in the background, showing the page's progress meanwhile.
        /// </summary>
        public void InstallPatch(PluginUserControl sender)
        {
            // Runs off the calling thread and sets the progress flag through the control's
            // Dispatcher.
            Task.Run(() =>
            {
                sender.Dispatcher.Invoke(() => { sender.ViewModel.IsInstallProgress = true; });
                // Blocks this worker until the installer returns, so the flag is cleared only
                // after installation ends.
                MSIFunctions.InstallPatch(this);
                sender.Dispatcher.Invoke(() => { sender.ViewModel.IsInstallProgress = false; });
            });
        }

        private void HttpCommands_OnDownloadProgressChanged(object sender, ProgressDownloadEventArgs e)
        {
            BytesDownloaded = e.DownloadedBytes;
            // Every progress event that is not a failure clears the error message, so only the
            // latest failure stays shown.
            OperationErrorMessage = (e.Status == PatchOperationStatus.DownloadFailed) ? e.DownloadException.Message : "";
        }
    }
}
