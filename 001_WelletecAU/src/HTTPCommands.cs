/*
 * Sends form-encoded POST requests to an update server, each carrying an agent identifier and an
 * operation name, and turns the plain-text or JSON answers into product lists, patch metadata,
 * patch sizes and readme addresses. An instance method downloads a patch file by GET, resumes
 * partial files, and reports progress through an event. Every request uses the shared Proxy and
 * adds ValidateServerCertificate to the process-wide ServicePointManager callback, then removes it
 * in a finally block. Failures are logged, not thrown, so callers get an empty or default result.
 * Most failures also leave their message in the static HTTPLastError, which is shared by all
 * callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Welletec.AU.PluginConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace Welletec.AU
{
	/// <summary>
	/// Event data raised by GetPatch: bytes in the local file so far, the download state, and the
	/// exception when the state is a failure.
	/// </summary>
	public class ProgressDownloadEventArgs : EventArgs
	{
		public long DownloadedBytes { get; set; }

		public PathOperationStatus Status { get; set; } = PathOperationStatus.DownloadNone;
		public Exception DownloadException { get; set; }

		/// <summary>
		/// GetPatch passes DownloadRunning after each written block, and DownloadFailed together
		/// with the exception that ended the download.
		/// </summary>
		public ProgressDownloadEventArgs(long DownloadedBytes, PathOperationStatus Status = PathOperationStatus.Unknow, Exception DownloadException = null)
		{
			this.DownloadedBytes = DownloadedBytes;
			this.Status = Status;
			this.DownloadException = DownloadException;
		}
	}

	public class HTTPCommands
    {
		/// <summary>
		/// Reset to null at the start of each request method and set to an exception message on
		/// failure, so it only describes the most recent call on any thread.
		/// </summary>
		public static string HTTPLastError { get; set; }

		/// <summary>
		/// Assigned to every request; when it is null, HttpWebRequest connects without a proxy.
		/// </summary>
		public static WebProxy Proxy { get; set; }

		/// <summary>
		/// Raised on the thread that runs GetPatch; handlers that update a UI must marshal the call
		/// themselves.
		/// </summary>
		public event EventHandler<ProgressDownloadEventArgs> OnDownloadProgressChanged;

		/// <summary>
		/// Returns true only when a response arrived and its body was read to the end; the body's
		/// content is ignored. A WebException sets HTTPLastError; any other exception is only
		/// logged, and the result is false.
		/// </summary>
		public static bool GetConnection(string ServerAddress, string AgentID)
		{
			HttpWebRequest req = null;
			WebResponse resp = null;
			HTTPLastError = null;
			bool retval = false;
			try
			{
				req = (HttpWebRequest)WebRequest.Create(ServerAddress);

				req.Method = "POST";
				req.Proxy = Proxy;
				req.ContentType = "application/x-www-form-urlencoded";
				req.UserAgent = string.Format("WelletecServices/{0}", Assembly.GetEntryAssembly().GetName().Version);

				using (StreamWriter writer = new StreamWriter(req.GetRequestStream()))
				{
					writer.Write("AgentID=" + AgentID + "&");
					writer.Write("Operation=GetConnection");
					writer.Flush();
					writer.Close();
				}
				// The handler is added to a process-wide delegate, so the finally block must
				// remove it. Removing a handler that was never added, as when Create throws, does
				// nothing.
				ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
				resp = req.GetResponse();
				using (Stream stream = resp.GetResponseStream())
				{
					using (StreamReader rdr = new StreamReader(stream))
					{
						rdr.ReadToEnd();
						retval = true;
					}
				}
			}
			catch (WebException webex)
			{
				Logger logger = LogManager.GetCurrentClassLogger();
				logger.Error(webex.Message + webex.StackTrace);
				HTTPLastError = webex.Message;
			}
			catch (Exception ex)
			{
				Logger logger = LogManager.GetCurrentClassLogger();
				logger.Error(ex.Message + ex.StackTrace);
			}
			finally
			{
				// Abort and Close run on success and failure alike, so the connection is always
				// released.
				req?.Abort();
				resp?.Close();
				ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
			}
			return retval;
		}
		/// <summary>
		/// The response body is split on '*', and each piece that contains '{' is kept from its
		/// first '{' onward. For example, "x{A}*{B}*end" yields "{A}" and "{B}". A response without
		/// a known positive ContentLength gives an empty list; an unknown length is -1.
		/// </summary>
		public static List<string> GetPublishProducts(string ServerAddress, string AgentID)
		{
			List<String> retval = new List<string>();
			HTTPLastError = null;
			try
			{
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ServerAddress);

				req.Method = "POST";
				req.Proxy = Proxy;
				req.ContentType = "application/x-www-form-urlencoded";
				req.UserAgent = string.Format("WelletecServices/{0}", Assembly.GetEntryAssembly().GetName().Version);

				using (StreamWriter writer = new StreamWriter(req.GetRequestStream()))
				{
					writer.Write("AgentID=" + AgentID + "&");
					writer.Write("Operation=GetPublishProducts");
					writer.Flush();
					writer.Close();

					// The inner catch only logs errors that happen while reading the body, and
					// leaves HTTPLastError null; the outer catch records errors raised up to and
					// including GetResponse.
					ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;

					WebResponse resp = req.GetResponse();
					try
					{
						if (resp.ContentLength > 0)
							using (Stream stream = resp.GetResponseStream())
							{
								using (StreamReader rdr = new StreamReader(stream))
								{
									string products = rdr.ReadToEnd();
									string[] splitproducts = products.Split(new char[] { '*' });
									foreach (string guid in splitproducts)
									{
										if (guid.Contains("{"))
										{
											retval.Add(guid.Substring(guid.IndexOf('{')));
										}
									}
								}
							}
					}
					catch (Exception exc)
					{
						Logger logger = LogManager.GetCurrentClassLogger();
						logger.Error(exc.Message + exc.StackTrace);
					}
					finally
					{
						resp?.Close();
						ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
					}
				}
			}
			catch (Exception ex)
			{
				Logger logger = LogManager.GetCurrentClassLogger();
				logger.Error(ex.Message + ex.StackTrace);
				HTTPLastError = ex.Message;
			}
			return retval;
		}
		/// <summary>
		/// The answer is a JSON array whose elements are strings, and each string is itself JSON
		/// that is deserialized into a PatchInformation. If an element is not a string or does not
		/// parse, the inner catch logs the error and the items parsed before it are still returned.
		/// </summary>
		public static List<PatchInformation> GetMetadata(string ServerAddress, string AgentID, string ProductCode)
		{
			List<PatchInformation> retval = new List<PatchInformation>();
			HTTPLastError = null;
			try
			{
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ServerAddress);

				req.Method = "POST";
				req.Proxy = Proxy;
				req.ContentType = "application/x-www-form-urlencoded";
				req.UserAgent = string.Format("WelletecServices/{0}", Assembly.GetEntryAssembly().GetName().Version);

				using (StreamWriter writer = new StreamWriter(req.GetRequestStream()))
				{
					writer.Write("AgentID=" + AgentID + "&");
					writer.Write("Operation=GetMetadata&");
					writer.Write("ProductCode=" + ProductCode);
					writer.Flush();
					writer.Close();

					ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;

					WebResponse resp = req.GetResponse();
					try
					{
						if (resp.ContentLength > 0)
							using (Stream stream = resp.GetResponseStream())
							{
								using (StreamReader rdr = new StreamReader(stream))
								{
									string answer = rdr.ReadToEnd();
									// An exact "[]" returns before anything is logged; the finally
									// block still closes the response and removes the callback.
									if (answer.Equals("[]")) return retval;
									LogManager.GetCurrentClassLogger().Info("Response " + answer);
									JArray productlist = JsonConvert.DeserializeObject<JArray>(answer);
									foreach (JToken jsoncontent in productlist)
									{
										string stringcontent = (string)jsoncontent;
										retval.Add(JsonConvert.DeserializeObject<PatchInformation>(stringcontent));
									}
								}
							}
					}
					catch (Exception exc)
					{
						Logger logger = LogManager.GetCurrentClassLogger();
						logger.Error(exc.Message + exc.StackTrace);
					}
					finally
					{
						resp?.Close();
						ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
					}
				}
			}
			catch (Exception ex)
			{
				Logger logger = LogManager.GetCurrentClassLogger();
				logger.Error(ex.Message + ex.StackTrace);
				HTTPLastError = ex.Message;
			}
			return retval;
		}
		public static long GetPatchLength(string PatchURI)
		{
			long retval = 0;
			HTTPLastError = null;
			try
			{
				Uri PatchUri = new Uri(PatchURI);
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://" + PatchUri.Host);

				req.Method = "POST";
				req.Proxy = Proxy;
				req.ContentType = "application/x-www-form-urlencoded";
				req.UserAgent = string.Format("WelletecServices/{0}", Assembly.GetEntryAssembly().GetName().Version);

				using (StreamWriter writer = new StreamWriter(req.GetRequestStream()))
				{
					// The agent identifier comes from Commons.AgentID, not from an argument.
					writer.Write("AgentID=" + Commons.AgentID + "&");
					writer.Write("Operation=GetPatchLenght&");
					string path = "URI=" + PatchUri.Segments[2] + PatchUri.Segments[3] + PatchUri.Segments[4];
					writer.Write(path);
					writer.Flush();
					writer.Close();

					ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;

					WebResponse resp = req.GetResponse();
					try
					{
						if (resp.ContentLength > 0)
							using (Stream stream = resp.GetResponseStream())
							{
								using (StreamReader rdr = new StreamReader(stream))
								{
									// The size is the third '='-separated piece of the body:
									// "a=b=123" gives 123. A body with fewer pieces, or a
									// non-numeric one, throws inside the inner try, and 0 is
									// returned.
									retval = Convert.ToInt64(rdr.ReadToEnd().Split(new char[] { '=' })[2]);
								}
							}
					}
					catch (Exception exc)
					{
						Logger logger = LogManager.GetCurrentClassLogger();
						logger.Error(exc.Message + exc.StackTrace);
					}
					finally
					{
						resp?.Close();
						ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
					}
				}
			}
			catch (Exception ex)
			{
				Logger logger = LogManager.GetCurrentClassLogger();
				logger.Error(ex.Message + ex.StackTrace);
				HTTPLastError = ex.Message;
			}
			return retval;
		}
		public static string GetPatchReadmeURI(string PatchURI)
		{
			string retval = "";
			HTTPLastError = null;
			try
			{
				Uri PatchUri = new Uri(PatchURI);
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://" + PatchUri.Host);

				req.Method = "POST";
				req.Proxy = Proxy;
				req.ContentType = "application/x-www-form-urlencoded";
				req.UserAgent = string.Format("WelletecServices/{0}", Assembly.GetEntryAssembly().GetName().Version);

				using (StreamWriter writer = new StreamWriter(req.GetRequestStream()))
				{
					writer.Write("AgentID=" + Commons.AgentID + "&");
					writer.Write("Operation=GetReadmeURI&");
					writer.Write("URI=" + PatchUri.Segments[2] + PatchUri.Segments[3]);

					writer.Flush();
					writer.Close();

					ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;

					WebResponse resp = req.GetResponse();
					try
					{
						if (resp.ContentLength > 0)
							using (Stream stream = resp.GetResponseStream())
							{
								using (StreamReader rdr = new StreamReader(stream))
								{
									retval = rdr.ReadToEnd();
								}
							}
					}
					catch (Exception exc)
					{
						Logger logger = LogManager.GetCurrentClassLogger();
						logger.Error(exc.Message + exc.StackTrace);
					}
					finally
					{
						resp?.Close();
						ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
					}
				}
			}
			catch (Exception ex)
			{
				Logger logger = LogManager.GetCurrentClassLogger();
				logger.Error(ex.Message + ex.StackTrace);
				HTTPLastError = ex.Message;
			}
			return retval;
		}
		/// <param name="PatchURI">URI патча</param>
		/// <param name="PatchLocal">Папка для загрузки патча</param>
		public void GetPatch(string PatchURI, string PatchLocal, CancellationToken ct)
		{
			WebResponse resp = null;
			HTTPLastError = null;
			long BytesDownloaded = 0;
			FileStream f_patch = null;
			try
			{
				ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;

				FileInfo patchfileinfo = new FileInfo(PatchLocal);
				// The size of an existing file becomes the resume offset. When the file is
				// missing, its directory and an empty file are created, so the Append open below
				// starts at zero.
				if (File.Exists(PatchLocal))
				{
					if (patchfileinfo.Length > 0)
						BytesDownloaded = patchfileinfo.Length;
				}
				else
				{
					DirectoryInfo info_dir = new DirectoryInfo(Path.GetDirectoryName(patchfileinfo.FullName));
					if (!info_dir.Exists)
						info_dir.Create();
					File.WriteAllBytes(patchfileinfo.FullName, new byte[0]);
				}

				//Создаем новый запрос к серверу 
				f_patch = new FileStream(PatchLocal, FileMode.Append);
				byte[] block = new byte[1024 * 1024];
				// Braces in the URI are percent-encoded before the request is created.
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(PatchURI.Replace("{", "%7b").Replace("}", "%7d"));
				req.Method = "GET";
				req.Proxy = Proxy;
				req.ContentType = "application/x-www-form-urlencoded";
				req.UserAgent = string.Format("WelletecServices/{0}", Assembly.GetEntryAssembly().GetName().Version);
				//Пишем куда нам стоит продолжить скачивание
				req.AddRange(BytesDownloaded);

				resp = req.GetResponse();
				// Сервер, не поддерживающий докачку, присылает файл целиком: пишем его заново
				if (BytesDownloaded > 0 && ((HttpWebResponse)resp).StatusCode != HttpStatusCode.PartialContent)
				{
					f_patch.Close();
					f_patch = new FileStream(PatchLocal, FileMode.Create);
					BytesDownloaded = 0;
				}

				using (Stream stream = resp.GetResponseStream())
				{
					int readed_bytes_count = 0;
					// The 1 MiB buffer may be only partly filled by a read. Only
					// readed_bytes_count bytes are written, and progress is raised once per read.
					while ((readed_bytes_count = stream.Read(block, 0, block.Length)) > 0)//Читаем блок трафика
					{
						// Cancellation is checked after a read but before that block is written,
						// so the file keeps only whole blocks that were written before
						// cancellation.
						if (ct.IsCancellationRequested)
							throw new TaskCanceledException();
						try
						{
							f_patch.Write(block, 0, readed_bytes_count);//Пишем этот блок в файл
							BytesDownloaded += readed_bytes_count;
							OnDownloadProgressChanged?.Invoke(this, new ProgressDownloadEventArgs(BytesDownloaded, PathOperationStatus.DownloadRunning));
						}
						catch (Exception ex)
						{
							OnDownloadProgressChanged?.Invoke(this, new ProgressDownloadEventArgs(BytesDownloaded, PathOperationStatus.DownloadFailed, ex));
							Logger logger = LogManager.GetCurrentClassLogger();
							logger.Error(ex.Message + ex.StackTrace);
							// The failure event has already been raised here. Rethrowing as
							// TaskCanceledException sends control to the silent catch and avoids a
							// second DownloadFailed event from the general catch.
							throw new TaskCanceledException();
						}
					}
				}
			}
			catch (TaskCanceledException)
			{
			}
			catch (Exception ex)
			{
				Logger logger = LogManager.GetCurrentClassLogger();
				logger.Error(ex.Message + ex.StackTrace);
				HTTPLastError = ex.Message;
				OnDownloadProgressChanged?.Invoke(this, new ProgressDownloadEventArgs(BytesDownloaded, PathOperationStatus.DownloadFailed, ex));
			}
			finally
			{
				f_patch?.Close();
				f_patch?.Dispose();
				resp?.Close();
				ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
			}
		}

		/// <summary>
		/// Accepts a certificate only when the SSL policy reports no errors. While it is attached,
		/// it applies to every HTTPS request in the process.
		/// </summary>
		public static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			return (sslPolicyErrors == SslPolicyErrors.None);
		}
	}
}
