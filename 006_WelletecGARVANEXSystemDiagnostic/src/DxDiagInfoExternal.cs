using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public static class DxDiagInfoExternal
    {
        public static string WriteDxDiagIntoFile()
        {
            // The path is returned even when collecting or writing fails, so callers cannot
            // assume the file exists or is current.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "DiagnosticService", "SD_Info_dxdiag.xml");
            var file = new FileInfo(path);
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                XmlNode dxDiagNode = new DxDiagInfo().GetDxDiagInfo().ToXml(xmlDocument);
                xmlDocument.AppendChild(dxDiagNode);
                // FileMode.Create truncates any earlier report, so each call fully replaces it.
                using (var stream = file.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    using (StreamWriter streamWriter = new StreamWriter(stream))
                    {
                        // The rule granting Authenticated Users read access is applied after the
                        // file is opened, so it is set on every write and replaces any wider rule
                        // they had: any signed-in user can read the report, not replace it.
                        FileSecurity fileSecurity = file.GetAccessControl();
                        fileSecurity.SetAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), FileSystemRights.Read, AccessControlType.Allow));
                        file.SetAccessControl(fileSecurity);
                        xmlDocument.Save(streamWriter);
                    }
                }
            }
            catch (Exception e)
            {
                ReportLogger.SendLogMessage(" " + e.Message + "\r\n" + e.StackTrace + "\r\n", MessageTypes.Error);
            }
            return path;
        }
    }
}
