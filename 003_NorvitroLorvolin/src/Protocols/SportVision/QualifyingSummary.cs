/*
 * XML shape of qualifying_summary: snake_case child elements plus the inherited RaceID.
 */
using System;
using System.Xml.Serialization;

namespace Norvitro.Lorvolin.Protocols.SportVision
{
  [XmlRoot("qualifying_summary")]
  public class QualifyingSummary : RaceData
  {
    [XmlElement("start_time")]
    public DateTime StartTime { get; set; }
    /// <summary>
    /// A DateTime here, so the element must hold a full date-time, unlike the TimeSpan in
    /// RaceSummary.
    /// </summary>
    [XmlElement("elapsed_time")]
    public DateTime ElapsedTime { get; set; }
    [XmlElement("cars_qualifying")]
    public int CarsQualifying { get; set; }
    [XmlElement("qualifying_position")]
    public int QualifyingPosition { get; set; }
    [XmlElement("qualifying_car")]
    public string QualifyingCar { get; set; }
    [XmlElement("next_to_qualify")]
    public string NextToQualify { get; set; }
  }
}
