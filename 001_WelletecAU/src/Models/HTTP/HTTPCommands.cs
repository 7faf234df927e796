/*
 * Talks to an update server over HTTP. Each static method POSTs a form body with an AgentID and an
 * Operation, then turns the reply into a bool, a list, a length or a string. GetPatch is the one
 * instance method: it downloads a file, resumes from what is already on disk, and reports progress
 * through an event. Every request uses the shared static Proxy. Each call adds
 * ValidateServerCertificate to the process-wide ServicePointManager callback and removes it in a
 * finally block. Errors are logged and swallowed, so callers get an empty or default result and
 * must read HTTPLastError, which each method resets to null on entry.
 */
using Welletec.AU.Models.PatchInformationCollection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Welletec.AU.Models.HTTP
{
    /// <summary>
    /// Its methods return defaults instead of throwing, so a false, empty or zero result can mean
    /// either "nothing" or "failed"; HTTPLastError tells which only for errors caught at the outer
    /// level.
    /// </summary>
    public class HTTPCommands
    {
        /// <summary>
        /// Static, so it is shared by all callers and threads; a concurrent call can reset or
        /// overwrite it before the first caller reads it.
        /// </summary>
        public static string HTTPLastError { get; set; }
        /// <summary>
        /// Assigned to every request, including GetPatch's download; a null value makes
        /// HttpWebRequest use no proxy at all.
        /// </summary>
        public static WebProxy Proxy { get; set; }

        /// <summary>
        /// Raised only by GetPatch, on the thread running the download: once per chunk written,
        /// with the running total, and once with DownloadFailed on an error.
        /// </summary>
        public event EventHandler<ProgressDownloadEventArgs> OnDownloadProgressChanged;

        /// <summary>
        /// Returns true only if a response arrives and its body is read to the end; the body itself
        /// is discarded. A WebException stores its message in HTTPLastError, but any other
        /// exception is only logged and leaves HTTPLastError null.
        /// </summary>
        public static bool GetConnection(String ServerAddress, String AgentID)
        {
            HttpWebRequest request = null;
            WebResponse response = null;

            HTTPLastError = null;

            bool IsConnected = false;

            try
            {
                request = (HttpWebRequest)WebRequest.Create(ServerAddress);
                request.Method = "POST";
                request.Proxy = Proxy;
                request.ContentType = "application/x-www-form-urlencoded";
                request.UserAgent = string.Format("WelletecServices/{0}", Assembly.GetEntryAssembly().GetName().Version);
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    // AgentID is written without URL encoding, so it must not contain '&' or '=',
                    // or it would split into extra form fields.
                    writer.Write("AgentID=" + AgentID + "&");
                    writer.Write("Operation=GetConnection");
                    writer.Flush();
                    writer.Close();
                    // Added just before GetResponse because the TLS handshake happens there. The
                    // callback is static and process-wide, so overlapping calls each add and later
                    // remove their own copy.
                    ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
                    response = request.GetResponse();
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            reader.ReadToEnd();
                            IsConnected = true;
                        }
                    }
                }
            }
            catch (WebException WebExcept)
            {
                LogManager.GetCurrentClassLogger().Error(WebExcept.Message + WebExcept.StackTrace);
                HTTPLastError = WebExcept.Message;
            }
            catch (Exception Except)
            {
                LogManager.GetCurrentClassLogger().Error(Except.Message + Except.StackTrace);
            }
            finally
            {
                // Called even after a successful read; it releases the connection and keeps the
                // method from leaving a request open.
                request?.Abort();
                response?.Close();
                ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
            }

            return IsConnected;
        }

        /// <summary>
        /// Splits the reply on '*' and keeps each piece that contains '{', cut from its first '{'
        /// onward. For example, "x*id{a}*y{b}" gives ["{a}", "{b}"], and pieces without a brace are
        /// dropped. Errors while reading the reply are logged but do not set HTTPLastError.
        /// </summary>
        public static List<String> GetPublishProducts(String ServerAddress, String AgentID)
        {
            List<String> ProductsReleases = new List<String>();

            HTTPLastError = null;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServerAddress);
                request.Method = "POST";
                request.Proxy = Proxy;
                request.ContentType = "application/x-www-form-urlencoded";
                request.UserAgent = string.Format("WelletecServices/{0}", Assembly.GetEntryAssembly().GetName().Version);
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write("AgentID=" + AgentID + "&");
                    writer.Write("Operation=GetPublishProducts");
                    writer.Flush();
                    writer.Close();
                    ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
                    var response = request.GetResponse();

                    try
                    {
                        // A response without a known length reports ContentLength -1 and is
                        // treated like an empty reply, so the method returns an empty list.
                        if (response.ContentLength > 0)
                        {
                            using (Stream responseStream = response.GetResponseStream())
                            {
                                using (StreamReader reader = new StreamReader(responseStream))
                                {
                                    string ResponseText = reader.ReadToEnd();
                                    foreach (string str in ResponseText.Split('*'))
                                    {
                                        if (str.Contains("{"))
                                            ProductsReleases.Add(str.Substring(str.IndexOf('{')));
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception Except)
                    {
                        LogManager.GetCurrentClassLogger().Error(Except.Message + Except.StackTrace);
                    }
                    finally
                    {
                        response?.Close();
                        ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
                    }
                }
            }
            catch (Exception Except)
            {
                LogManager.GetCurrentClassLogger().Error(Except.Message + Except.StackTrace);
                HTTPLastError = Except.Message;
            }

            return ProductsReleases;
        }

        /// <summary>
        /// Expects a JSON array whose elements are strings, each holding a serialized
        /// PatchInformation, so every item is parsed twice. A reply of exactly "[]" returns early,
        /// and the finally block still closes the response and removes the callback.
        /// </summary>
        public static List<PatchInformation> GetMetadata(String ServerAddress, String AgentID, String ProductCode)
        {
            List<PatchInformation> PatchInformationCollection = new List<PatchInformation>();

            HTTPLastError = null;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServerAddress);
                request.Method = "POST";
                request.Proxy = Proxy;
                request.ContentType = "application/x-www-form-urlencoded";
                request.UserAgent = string.Format("WelletecServices/{0}", Assembly.GetEntryAssembly().GetName().Version);
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write("AgentID=" + AgentID + "&");
                    writer.Write("Operation=GetMetadata&");
                    writer.Write("ProductCode=" + ProductCode);
                    writer.Flush();
                    writer.Close();
                    ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
                    var response = request.GetResponse();

                    try
                    {
                        if (response.ContentLength > 0)
                        {
                            using (Stream responseStream = response.GetResponseStream())
                            {
                                using (StreamReader reader = new StreamReader(responseStream))
                                {
                                    string ResponseText = reader.ReadToEnd();
                                    // The comparison is exact, so "[ ]" or surrounding whitespace
                                    // goes on to the JSON parse instead, which also ends up
                                    // returning an empty list.
                                    if (ResponseText.Equals("[]"))
                                        return PatchInformationCollection;
                                    LogManager.GetCurrentClassLogger().Info("Response " + ResponseText);
                                    JArray PatchArray = JsonConvert.DeserializeObject<JArray>(ResponseText);
                                    foreach (var Item in PatchArray)
                                    {
                                        // The (string) cast requires each element to be a JSON
                                        // string. An object element throws, the inner catch logs
                                        // it, and the caller gets the items parsed before it
                                        // without HTTPLastError being set.
                                        PatchInformationCollection.Add(JsonConvert.DeserializeObject<PatchInformation>((string)Item));
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception Except)
                    {
                        LogManager.GetCurrentClassLogger().Error(Except.Message + Except.StackTrace);
                    }
                    finally
                    {
                        response?.Close();
                        ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
                    }
                }
            }
            catch (Exception Except)
            {
                LogManager.GetCurrentClassLogger().Error(Except.Message + Except.StackTrace);
                HTTPLastError = Except.Message;
            }

            return PatchInformationCollection;
        }

        public static long GetPatchLength(String PatchURI)
        {
            long PatchLength = 0;

            HTTPLastError = null;

            try
            {
                Uri ParsedPatchURI = new Uri(PatchURI);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://" + ParsedPatchURI.Host);
                request.Method = "POST";
                request.Proxy = Proxy;
                request.ContentType = "application/x-www-form-urlencoded";
                request.UserAgent = string.Format("WelletecServices/{0}", Assembly.GetEntryAssembly().GetName().Version);
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write("AgentID=" + Commons.AgentID + "&");
                    writer.Write("Operation=GetPatchLenght&");
                    writer.Write("URI=" + ParsedPatchURI.Segments[2] + ParsedPatchURI.Segments[3] + ParsedPatchURI.Segments[4]);
                    writer.Flush();
                    writer.Close();
                    ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
                    var response = request.GetResponse();

                    try
                    {
                        if (response.ContentLength > 0)
                        {
                            using (Stream responseStream = response.GetResponseStream())
                            {
                                using (StreamReader reader = new StreamReader(responseStream))
                                {
                                    // Takes the third '='-separated field of the reply; for
                                    // example, "x=y=52428800" gives 52428800. A reply with fewer
                                    // than three fields or a non-numeric field throws, is logged
                                    // by the inner catch, and leaves 0 with no HTTPLastError.
                                    PatchLength = Convert.ToInt64(reader.ReadToEnd().Split('=')[2]);
                                }
                            }
                        }
                    }
                    catch (Exception Except)
                    {
                        LogManager.GetCurrentClassLogger().Error(Except.Message + Except.StackTrace);
                    }
                    finally
                    {
                        response?.Close();
                        ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
                    }
                }
            }
            catch (Exception Except)
            {
                LogManager.GetCurrentClassLogger().Error(Except.Message + Except.StackTrace);
                HTTPLastError = Except.Message;
            }

            return PatchLength;
        }

        public static string GetPatchReadmeURI(string PatchURI)
        {
            string ReadmeURI = "";

            HTTPLastError = null;

            try
            {
                Uri ParsedPatchURI = new Uri(PatchURI);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://" + ParsedPatchURI.Host);
                request.Method = "POST";
                request.Proxy = Proxy;
                request.ContentType = "application/x-www-form-urlencoded";
                request.UserAgent = string.Format("WelletecServices/{0}", Assembly.GetEntryAssembly().GetName().Version);
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write("AgentID=" + Commons.AgentID + "&");
                    writer.Write("Operation=GetReadmeURI&");
                    writer.Write("URI=" + ParsedPatchURI.Segments[2] + ParsedPatchURI.Segments[3]);
                    writer.Flush();
                    writer.Close();
                    ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
                    var response = request.GetResponse();

                    try
                    {
                        if (response.ContentLength > 0)
                        {
                            using (Stream responseStream = response.GetResponseStream())
                            {
                                using (StreamReader reader = new StreamReader(responseStream))
                                {
                                    ReadmeURI = reader.ReadToEnd();
                                }
                            }
                        }
                    }
                    catch (Exception Except)
                    {
                        LogManager.GetCurrentClassLogger().Error(Except.Message + Except.StackTrace);
                    }
                    finally
                    {
                        response?.Close();
                        ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
                    }
                }
            }
            catch (Exception Except)
            {
                LogManager.GetCurrentClassLogger().Error(Except.Message + Except.StackTrace);
                HTTPLastError = Except.Message;
            }

            return ReadmeURI;
        }

        /// <summary>
        /// Resumable download into PatchLocal. If the file exists, its length is the resume offset.
        /// Otherwise the folder and an empty file are created. The file is opened for appending and
        /// a Range starting at that offset is requested, so calling it again after a cancel or
        /// failure continues the same file.
        /// </summary>
        public void GetPatch(String PatchURI, String PatchLocal, CancellationToken ct)
        {
            WebResponse response = null;

            HTTPLastError = null;

            long CurrentLength = 0;

            FileStream fileStream = null;

            try
            {
                ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;

                FileInfo PatchFile = new FileInfo(PatchLocal);

                if (System.IO.File.Exists(PatchLocal))
                {
                    if (PatchFile.Length > 0)
                        CurrentLength = PatchFile.Length;
                }
                else
                {
                    DirectoryInfo PatchFolder = new DirectoryInfo(Path.GetDirectoryName(PatchFile.FullName));
                    if (!PatchFolder.Exists)
                        PatchFolder.Create();

                    System.IO.File.WriteAllBytes(PatchFile.FullName, new Byte[0]);
                }

                fileStream = new FileStream(PatchLocal, FileMode.Append);

                // A 1 MiB buffer; Read may return fewer bytes, and progress is raised once per
                // Read, whatever its size.
                Byte[] buffer = new Byte[1048576];

                // Curly braces are percent-encoded by hand before the URI is parsed; no other
                // characters are changed.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(PatchURI.Replace("{", "%7b").Replace("}", "%7d"));
                request.Method = "GET";
                request.Proxy = Proxy;
                request.ContentType = "application/x-www-form-urlencoded";
                request.UserAgent = string.Format("WelletecServices/{0}", Assembly.GetEntryAssembly().GetName().Version);
                // On a fresh download this requests from byte 0, which asks for the whole file, so
                // the server may answer 200 or 206.
                request.AddRange(CurrentLength);

                response = request.GetResponse();
                // A server that ignores the range sends the whole file, which then replaces the part on disk.
                if (CurrentLength > 0 && ((HttpWebResponse)response).StatusCode != HttpStatusCode.PartialContent)
                {
                    fileStream.Close();
                    fileStream = new FileStream(PatchLocal, FileMode.Create);
                    // Resets the total as well, so the progress figures and the file length start
                    // again from zero together.
                    CurrentLength = 0;
                }

                using (Stream stream = response.GetResponseStream())
                {
                    int bytesRead = 0;
                    while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked after each Read and before writing, so the chunk just read is
                        // dropped and the file holds only whole chunks written so far, ready to
                        // resume. Cancellation raises no event and leaves HTTPLastError null.
                        if (ct.IsCancellationRequested)
                            throw new TaskCanceledException();
                        try
                        {
                            fileStream.Write(buffer, 0, bytesRead);
                            CurrentLength += bytesRead;
                            // DownloadedBytes is the file's total length, including bytes from an
                            // earlier run. No DownloadComplete event is raised; the method simply
                            // returns after the last chunk.
                            OnDownloadProgressChanged?.Invoke(this, new ProgressDownloadEventArgs(CurrentLength, PatchOperationStatus.DownloadRunning));
                        }
                        catch (Exception Except)
                        {
                            OnDownloadProgressChanged?.Invoke(this, new ProgressDownloadEventArgs(CurrentLength, PatchOperationStatus.DownloadFailed, Except));
                            LogManager.GetCurrentClassLogger().Error(Except.Message + Except.StackTrace);
                            // Raises DownloadFailed first and then leaves through the empty
                            // TaskCanceledException handler, so a write error produces exactly one
                            // failure event and does not set HTTPLastError.
                            throw new TaskCanceledException();
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception Except)
            {
                LogManager.GetCurrentClassLogger().Error(Except.Message + Except.StackTrace);
                HTTPLastError = Except.Message;
                // Covers request, response and file-open errors; note that HttpWebRequest throws a
                // WebException for non-success status codes, and those arrive here too.
                OnDownloadProgressChanged?.Invoke(this, new ProgressDownloadEventArgs(CurrentLength, PatchOperationStatus.DownloadFailed, Except));
            }
            finally
            {
                fileStream?.Close();
                fileStream?.Dispose();

                response?.Close();

                ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
            }
        }

        /// <summary>
        /// Accepts a certificate only when the platform reports no SSL policy errors, the same test
        /// the default check makes. When several handlers are on the shared multicast callback,
        /// only the return value of the last one counts.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }

    /// <summary>
    /// Carries one progress report from GetPatch: the bytes in the local file so far, the stage,
    /// and the exception when the stage is DownloadFailed.
    /// </summary>
    public class ProgressDownloadEventArgs : EventArgs
    {
        public long DownloadedBytes { get; set; }

        /// <summary>
        /// The initializer is always overwritten by the constructor, whose own default is Unknown.
        /// </summary>
        public PatchOperationStatus Status { get; set; } = PatchOperationStatus.DownloadNone;

        /// <summary>
        /// Null except on DownloadFailed reports from GetPatch.
        /// </summary>
        public Exception DownloadException { get; set; } = null;

        public ProgressDownloadEventArgs(long DownloadedBytes, PatchOperationStatus Status = PatchOperationStatus.Unknown, Exception DownloadException = null)
        {
            this.DownloadedBytes = DownloadedBytes;
            this.Status = Status;
            this.DownloadException = DownloadException;
        }
    }
}
