/*
 * Turns any object into an XML or indented JSON string; XmlSerializer needs T to be public with a
 * parameterless constructor, or it throws.
 */
using System.IO;
using System.Text.Json;
using System.Xml.Serialization;

namespace Welletec.Coredump.Sender.Utils;

public static class SerializationHelper
{
    public static string SerializeToXml<T>(T obj)
    {
        var serializer = new XmlSerializer(typeof(T));
        using var writer = new StringWriter();
        serializer.Serialize(writer, obj);
        return writer.ToString();
    }

    public static string SerializeToJson<T>(T obj)
    {
        return JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true });
    }
}
