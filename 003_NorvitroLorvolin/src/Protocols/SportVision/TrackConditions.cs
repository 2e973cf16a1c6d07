/*
 * XML shape of track_conditions: temperatures and wind as snake_case elements, with Weather and
 * Forecast under their property names.
 */
using System.Xml.Serialization;

namespace Norvitro.Lorvolin.Protocols.SportVision
{
  [XmlRoot("track_conditions")]
  public class TrackConditions
  {
    [XmlElement("air_temperature")]
    public float AirTemperature { get; set; }

    [XmlElement("track_temperature")]
    public float TrackTemperature { get; set; }

    [XmlElement("wind_speed")]
    public int WindSpeed { get; set; }

    [XmlElement("wind_direction")]
    public int WindDirection { get; set; }
    
    public string Weather { get; set; }
    
    public string Forecast { get; set; }

  }
}
