/*
 * Root "list" element for XML output that holds one "payload" element per VizPayload; the
 * constructor starts it as an empty list.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Norvitro.DataPlatform.API.Types
{
    [XmlRoot("list")]
    public class VizPayloadList
    {
        [XmlElement("payload")]
        public List<VizPayload> payload { get; set; }
        public VizPayloadList() {
            payload = new List<VizPayload>();
        }
    }
}
