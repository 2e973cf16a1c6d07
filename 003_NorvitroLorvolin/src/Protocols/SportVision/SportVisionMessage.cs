using System;
using System.IO;
using System.Xml.Serialization;

namespace Norvitro.Lorvolin.Protocols.SportVision
{
  /// <summary>
  /// Base of the SportVision XML messages.
  /// </summary>
  public class SportVisionMessage
  {
    /// <summary>
    /// Reads T from its XML with XmlSerializer; false, and a default T, when the XML does not
    /// read.
    /// </summary>
    public static bool TryParse<T>(string serializedContent, out T result)
    {
      try
      {
        using (var reader = new StringReader(serializedContent))
        {
          result = (T)new XmlSerializer(typeof(T)).Deserialize(reader);
          return true;
        }
      }
      catch (Exception)
      {
        result = default(T);
        return false;
      }
    }
  }
}
