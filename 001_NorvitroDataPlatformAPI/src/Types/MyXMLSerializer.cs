/*
 * Derives from XmlSerializer and adds or overrides nothing.
 */
using System.Xml.Serialization;

namespace Norvitro.DataPlatform.API.Types
{
    public class MyXMLSerializer : XmlSerializer
    {
    }
}
