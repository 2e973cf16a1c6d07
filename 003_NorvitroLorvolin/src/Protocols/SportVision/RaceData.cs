/*
 * Base for SportVision XML records, adding a RaceID child element named after the property.
 */
using System.Xml.Serialization;

namespace Norvitro.Lorvolin.Protocols.SportVision
{
  public class RaceData
  {
    public int RaceID { get; set; }
  }
}
