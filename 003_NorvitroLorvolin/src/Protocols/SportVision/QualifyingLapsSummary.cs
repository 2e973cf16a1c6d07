/*
 * XML shape of a qualifying_laps_summary element: car, lap count and fastest lap as attributes,
 * plus RaceID from RaceData.
 */
using System.Xml.Serialization;

namespace Norvitro.Lorvolin.Protocols.SportVision
{
  [XmlRoot("qualifying_laps_summary")]
  public class QualifyingLapsSummary : RaceData
  {
    [XmlAttribute]
    public string Car { get; set; }
    [XmlAttribute("qualifying_laps")]
    public int QualifyingLaps { get; set; }
    [XmlAttribute("fastest_lap")]
    public int FastestLap { get; set; }
  }
}
