/*
 * XML shape of race_information. Only the track fields have snake_case names; the rest serialize
 * under their property names, such as Title or CityID.
 */
using System;
using System.Xml.Serialization;

namespace Norvitro.Lorvolin.Protocols.SportVision
{
  [XmlRoot("race_information")]
  public class RaceInfo
  {
    public int ID { get; set; }

    [XmlElement("track_id")]
    public int TrackID { get; set; }

    [XmlElement("track_length")]
    public int TrackLength { get; set; }

    public string Title { get; set; }

    public string Sponsor { get; set; }

    public string Location { get; set; }

    public int CityID { get; set; }

    public int Laps { get; set; }

    public DateTime Time { get; set; }

  }
}
