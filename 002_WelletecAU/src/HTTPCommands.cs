/*
 * Checks that a server answers. GetConnection posts one form field to the given address through
 * the shared Proxy, reads the whole reply and reports success. The last network error message is
 * left in a static property for callers. While the request runs, a certificate check that accepts
 * only error-free chains is attached to the process-wide validation callback, and the finally
 * block detaches it afterwards.
 */
using NLog;
using System;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace Welletec.AU
{
    public class HTTPCommands
    {
        #region свойства

        /// <summary>
        /// This is reset at the start of each GetConnection and set only for a WebException. Any
        /// other failure leaves it null while the method still returns false.
        /// </summary>
        public static string HTTPLastError { get; set; }

        public static WebProxy Proxy { get; set; }

        #endregion

        #region Bag

        public static bool GetConnection(string ServerAddress, string AgentID)
        {
            HttpWebRequest httpWebRequest = null;
            WebResponse webResponse = null;
            HTTPLastError = null;

            bool isOk = false;
            try
            {
                httpWebRequest = (HttpWebRequest)WebRequest.Create(ServerAddress);
                httpWebRequest.Method = "POST";
                httpWebRequest.Proxy = Proxy;
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // The version comes from the entry assembly. Any exception in building the request
                // ends in the general catch, and the method returns false.
                httpWebRequest.UserAgent = $"WelletecServices/{Assembly.GetEntryAssembly().GetName().Version}";

                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    writer.Write("Operation=GetConnection");
                    writer.Flush();
                    writer.Close();
                }

                // The callback is static and global, so this check applies to every HTTPS request
                // in the process until the finally block removes it.
                ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;

                webResponse = httpWebRequest.GetResponse();

                using (System.IO.Stream stream = webResponse.GetResponseStream())
                {
                    using (System.IO.StreamReader streamReader = new System.IO.StreamReader(stream))
                    {
                        // The body is discarded. Reading it to the end without an exception is
                        // what counts as success.
                        streamReader.ReadToEnd();
                        isOk = true;
                    }
                }
            }
            catch (System.Net.WebException webEx)
            {
                LogManager.GetCurrentClassLogger().Error(webEx.Message + webEx.StackTrace);
                HTTPLastError = webEx.Message;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
            }
            finally
            {
                httpWebRequest?.Abort();
                webResponse?.Close();

                ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
            }
            return isOk;
        }

        // Для http
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // тут нужно учитывать ошибку выставления сертификата, если ее не учитывать (например просрочен сертификат) - будет отлуп
            return sslPolicyErrors == SslPolicyErrors.None;
        }


        #endregion

    }
}
