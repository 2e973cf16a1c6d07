/*
 * XML shape of a qualifying_lap element whose own fields are all attributes on the root, plus the
 * RaceID child element inherited from RaceData.
 */
using System;
using System.Xml.Serialization;

namespace Norvitro.Lorvolin.Protocols.SportVision
{
  [XmlRoot("qualifying_lap")]
  public class QualifyingLap : RaceData
  {
    [XmlAttribute]
    public string Car { get; set; }
    /// <summary>
    /// Written and read in the XML date-time format by XmlSerializer.
    /// </summary>
    [XmlAttribute]
    public DateTime Time { get; set; }
    [XmlAttribute("lap_time")]
    public float LapTime { get; set; }
    [XmlAttribute("lap_number")]
    public int LapNumber { get; set; }
    /// <summary>
    /// Maps to the attribute "lap_scheduled".
    /// </summary>
    [XmlAttribute("lap_scheduled")]
    public int LapsScheduled { get; set; }
    [XmlAttribute]
    public int Position { get; set; }
  }
}
