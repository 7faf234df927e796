/*
 * Models one downloadable patch and its lifecycle for a bound UI: download into a per-user cache,
 * size-based progress, Authenticode signature check and installation. Setting Transform fixes
 * LocalPath and the readme link. Setting PatchLenght formats the size and reads the cached file
 * length, and BytesDownloaded then derives OperationStatus from that length, starting the
 * signature check once the file is full. DownloadPatch runs the HTTP transfer on a worker thread,
 * feeds progress back into BytesDownloaded, and refreshes from disk at the end. The setters raise
 * PropertyChanged so bindings follow the state.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;

namespace Welletec.AU
{
	public class PatchTransformInformation : System.ComponentModel.INotifyPropertyChanged
	{
#pragma warning disable 67
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
#pragma warning restore 67
		public string TargetProductName { get; set; }
		public string PatchName { get; set; }
		public string PatchCode { get; set; }
		public string UpgradeCode { get; set; }
		public string NameId { get; set; } = "";
		public Version Version { get; set; } = new Version();
		private PathOperationStatus operationstatus { get; set; } = PathOperationStatus.Unknow;
		public PathOperationStatus OperationStatus
		{
			get { return operationstatus; }
			set
			{
				// Entering DownloadRunning prepares the patch folder, an empty target file and a
				// .downloadprogress marker beside it. Reaching DownloadComplite removes that
				// marker, so it exists only between those two states. LocalPath must already be
				// set for the running case.
				operationstatus = value;
				if (value == PathOperationStatus.DownloadRunning)
				{
					DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(LocalPath));
					if (!di.Exists) di.Create();
					if (!File.Exists(LocalPath)) File.WriteAllBytes(LocalPath, new byte[] { });
					if (!File.Exists(Path.Combine(Path.GetDirectoryName(LocalPath), ".downloadprogress"))) File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(LocalPath), ".downloadprogress"), new byte[] { 0x1 });
				}
				else if (value == PathOperationStatus.DownloadComplite)
				{
					if (LocalPath != null) if (File.Exists(Path.Combine(Path.GetDirectoryName(LocalPath), ".downloadprogress"))) File.Delete(Path.Combine(Path.GetDirectoryName(LocalPath), ".downloadprogress"));
				}
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OperationStatus)));
			}
		}
		private PathSignCheckStatus signatuirestatus { get; set; } = PathSignCheckStatus.Unknow;
		public PathSignCheckStatus SignatuireStatus
		{
			get { return signatuirestatus; }
			set
			{
				signatuirestatus = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SignatuireStatus)));
			}
		}
		private string signatuireinfo { get; set; } = "проверяем...";
		public string SignatuireInfo
		{
			get { return signatuireinfo; }
			set
			{
				signatuireinfo = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SignatuireInfo)));
			}
		}
		private TransformInformation transform { get; set; }
		public TransformInformation Transform
		{
			get { return transform; }
			set
			{
				transform = value;
				// PatchCode must be set before Transform, because it becomes a folder under
				// LocalApplicationData\Welletec.AU.UpdatesCache and Path.Combine throws on a null
				// part. Only the cache root is created here; the per-patch folder is made when the
				// download starts.
				LocalPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welletec.AU.UpdatesCache", PatchCode, Path.GetFileName(Transform.Filename));
				if (!Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welletec.AU.UpdatesCache")))
				{
					Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welletec.AU.UpdatesCache"));
				}
				// A file already in the cache counts as already announced, so no new notification
				// is flagged for it.
				if (File.Exists(LocalPath)) IsNotificationSended = true;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(LocalPath)));
				// When a readme name comes back, the segment at index 6 of the '/'-split Filename
				// is replaced by it. For example, "a/b/c/d/e/f/g/h.msp" has "g" at index 6.
				// Replace changes every occurrence of that text in Filename.
				string PDFFile = HTTPCommands.GetPatchReadmeURI(Transform.Filename);
				if (!string.IsNullOrEmpty(PDFFile))
				{
					ReadmePDFExist = true;
					ReadmePDF = Transform.Filename.Replace(Transform.Filename.Split('/')[6], PDFFile);
				}
			}
		}
		private bool readmepdfexist { get; set; }
		public bool ReadmePDFExist
		{
			get { return readmepdfexist; }
			set
			{
				readmepdfexist = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ReadmePDFExist)));
			}
		}
		private string readmepdf { get; set; }
		public string ReadmePDF
		{
			get { return readmepdf; }
			set
			{
				readmepdf = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ReadmePDF)));
			}
		}
		public string LocalPath { get; set; }
		public string PathLenghtText { get; set; }
		public bool IsInstalled = false;
		private long patchlenght { get; set; } = 0;
		public long PatchLenght
		{
			get { return patchlenght; }
			set
			{
				patchlenght = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PatchLenght)));
				// Besides formatting, changing the total re-reads the cached file size, so the
				// status is re-derived against the new length.
				PathLenghtText = FormatBytes(value);
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PathLenghtText)));
				BytesDownloadedRefresh();
			}
		}
		/// <summary>
		/// Walks from gigabytes down and uses the first unit the value strictly exceeds, with at
		/// most two decimals. For example, 1536 gives 1.5 Кб, while exactly 1024 is not above 1024
		/// and prints as 1024 б. A value of 0 returns "0 байтов".
		/// </summary>
		private string FormatBytes(long bytes)
		{
			string[] Suffix = { "Гб", "Мб", "Кб", "б" };
			long unit = (long)Math.Pow(1024, Suffix.Length - 1);
			foreach (var t in Suffix)
			{
				if (bytes > unit) return $"{decimal.Divide(bytes, unit):##.##} {t}";
				unit = unit / 1024;
			}
			return "0 байтов";
		}
		/// <summary>
		/// Reads the on-disk size of LocalPath, or 0 if it is unset or absent, and pushes it
		/// through BytesDownloaded, which recomputes status and percentage.
		/// </summary>
		public void BytesDownloadedRefresh()
		{
			long length = 0;
			if (LocalPath != null)
			{
				FileInfo fi = new FileInfo(LocalPath);
				if (fi.Exists) length = new FileInfo(LocalPath).Length;
			}
			BytesDownloaded = length;
		}
		public bool IsNotificationSended = false;
		public double BytesDownloadedPercentage { get; set; }
		private long bytesdownloaded { get; set; }
		public long BytesDownloaded
		{
			get { return bytesdownloaded; }
			set
			{
				bytesdownloaded = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(BytesDownloaded)));
				// During a running download the status is left alone, so progress events don't
				// overwrite it. Otherwise, 0 bytes means nothing downloaded and a size equal to
				// PatchLenght means complete, which triggers a fresh signature check. A smaller
				// size means partial, and a larger one leaves the status as it was.
				if (OperationStatus != PathOperationStatus.DownloadRunning)
				{
					if (value == 0) OperationStatus = PathOperationStatus.DownloadNone;
					else
					{
						if (PatchLenght == value)
						{
							OperationStatus = PathOperationStatus.DownloadComplite;
							SignatuireStatus = PathSignCheckStatus.Unknow;
							GetSignature(LocalPath);
						}
						else if (PatchLenght > value) OperationStatus = PathOperationStatus.DownloadPartialComplite;
					}
				}
				// Uses long integer division: with PatchLenght 1000 and 250 bytes, 250 / 10 gives
				// 25. A PatchLenght under 100 makes the divisor 0, and the caught exception sets
				// 0.01.
				try { BytesDownloadedPercentage = value / (PatchLenght / 100); }
				catch { BytesDownloadedPercentage = 0.01; }
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(BytesDownloadedPercentage)));
			}
		}
		/// <summary>
		/// Sorts the result into three cases: an invalid signature with a certificate, an invalid
		/// one without, and a valid one whose signer name is compared. Any exception, including an
		/// empty result list, is reported as no signature.
		/// </summary>
		private void GetSignature(string FileName)
		{
			try
			{
				using (RunspaceInvoke scriptInvoker = new RunspaceInvoke())
				{
					// The path is escaped for a single-quoted PowerShell literal, so a quote in
					// the file name stays part of the path. The first result's base object is cast
					// to Signature.
					Signature signature = (System.Management.Automation.Signature)scriptInvoker.Invoke($"Get-AuthenticodeSignature -LiteralPath '{CodeGeneration.EscapeSingleQuotedStringContent(FileName)}'")[0].BaseObject;
					if (signature.Status != SignatureStatus.Valid && signature.SignerCertificate != null)
					{
						SignatuireStatus = PathSignCheckStatus.SignatureFailed;
						SignatuireInfo = "недействительна.";
					}
					else if (signature.Status != SignatureStatus.Valid && signature.SignerCertificate == null)
					{
						SignatuireStatus = PathSignCheckStatus.SignatureFailed;
						SignatuireInfo = "не обнаружена.";
					}
					else
					{
						X509Certificate x509 = X509Certificate.CreateFromSignedFile(FileName); X509Certificate2 x509v2 = new X509Certificate2(x509);
						// Takes the first Subject component and drops its first three characters.
						// "CN=WELLETEC JSC, O=..." gives "WELLETEC JSC".
						string X509DN = x509v2.Subject.Split(',')[0].Trim().Substring(3);
						SignatuireInfo = X509DN ?? "";
						// The name must be the maker's exactly, case-sensitive.
						if (X509DN == "WELLETEC JSC") SignatuireStatus = PathSignCheckStatus.SignatureOK;
						else SignatuireStatus = PathSignCheckStatus.SignatureNotWelletec;
					}
				}
			}
			catch
			{
				SignatuireStatus = PathSignCheckStatus.SignatureFailed;
				SignatuireInfo = "не обнаружена.";
			}
		}
		public System.Threading.CancellationTokenSource DownloadCancellationTokenSource { get; set; }
		/// <summary>
		/// DownloadRunning is set first so the folder, empty file and marker exist before GetPatch
		/// writes, and so progress events don't re-derive the status. The status is reset to
		/// DownloadNone before BytesDownloadedRefresh, because the refresh only derives complete,
		/// partial or none when not running.
		/// </summary>
		public async void DownloadPatch()
		{
			OperationStatus = PathOperationStatus.DownloadRunning;
			DownloadCancellationTokenSource = new System.Threading.CancellationTokenSource();
			await Task.Run(() =>
			{
				HTTPCommands httpcommands = new HTTPCommands();
				httpcommands.OnDownloadProgressChanged += HttpCommands_OnDownloadProgressChanged;
				// GetPatch runs synchronously on the worker thread, and its progress events update
				// BytesDownloaded from there.
				httpcommands.GetPatch(Transform.Filename, LocalPath, DownloadCancellationTokenSource.Token);
				OperationStatus = PathOperationStatus.DownloadNone;
			}, DownloadCancellationTokenSource.Token);
			OperationStatus = PathOperationStatus.DownloadNone;
			BytesDownloadedRefresh();
		}
		public string InstallLogFileName { get; set; }
		private string operationerrormessage { get; set; } = null;
		public string OperationErrorMessage
		{
			get { return operationerrormessage; }
			set
			{
				operationerrormessage = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OperationErrorMessage)));
			}
		}
		/// <summary>
		/// Runs installation on a thread-pool thread and toggles the model's IsInstallProgress
		/// through the control's Dispatcher, since the model is bound to UI on that thread. The
		/// call returns at once.
		/// </summary>
		public void InstallPatch(PluginUserControl sender)
		{
			Task.Run(() =>
			{
				sender.Dispatcher.Invoke(() => { sender.Model.IsInstallProgress = true; });
				MSIFunctions.InstallPatch(this);
				sender.Dispatcher.Invoke(() => { sender.Model.IsInstallProgress = false; });
			});
		}
		private void HttpCommands_OnDownloadProgressChanged(object sender, ProgressDownloadEventArgs e)
		{
			BytesDownloaded = e.DownloadedBytes;
			// A failed event copies its exception message; any other status clears it.
			OperationErrorMessage = (e.Status == PathOperationStatus.DownloadFailed) ? e.DownloadException.Message : "";
		}
	}
}
