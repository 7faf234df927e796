/*
 * Contract for converting an object to a node of a given XmlDocument, and back.
 */
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    interface IConvertXml
    {
        XmlNode ToXml(XmlDocument XmlDocument);
        object FromXml(XmlNode XmlNode);
    }
}
