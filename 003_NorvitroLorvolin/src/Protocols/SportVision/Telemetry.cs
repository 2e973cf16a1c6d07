/*
 * Car telemetry sample read from SportVision XML. A hand-written TryParse scans tags by their
 * first three letters and falls back to the inherited generic parser when scanning throws. Id is
 * an alias of Car.
 */
using System;
using System.Xml.Serialization;
using ServiceStack.Text;

namespace Norvitro.Lorvolin.Protocols.SportVision
{
  [XmlRoot("Telem")]
  public class Telemetry : SportVisionMessage, ISVMessage
  {
    public string Id 
    { 
      get
      {
        return this.Car;
      } 
      set
      {
        this.Car = value;
      } 
    }
    public string Car { get; set; }
    [XmlElement("Spd")]
    public double Speed { get; set; }
    public int RPM { get; set; }
    [XmlElement("Thr")]
    public int Throttle { get; set; }
    [XmlElement("Brk")]
    public int Brake { get; set; }

    
    public static bool TryParse(string serializedContent, out Telemetry result)
    {
      result = new Telemetry();
      try
      {
        // Lowercasing makes tag matching case-insensitive, but it also lowercases the car value.
        string[] attrs = Utils.Split(serializedContent.ToLower(), "<");
        foreach (string attr in attrs)
        {
          // For "<Spd>180.5</Spd>" the pieces include "spd>180.5" and "/spd>". Closing and unknown
          // tags match no case, and the value starts at index 4, after the three letters and ">".
          switch (attr.Substring(0, 3))
          {
            case "car":
              result.Car = attr.Substring(4, attr.Length - 4);
              break;
            case "spd":
              result.Speed = Utils.ToDouble(attr, 4, attr.Length - 4);
              break;
            case "rpm":
              result.RPM = Utils.ToInt(attr, 4, attr.Length - 4);
              break;
            case "thr":
              result.Throttle = Utils.ToInt(attr, 4, attr.Length - 4);
              break;
            case "brk":
              result.Brake = Utils.ToInt(attr, 4, attr.Length - 4);
              break;
          }
        }
        // Returns true even when no tag matched, leaving the defaults in place.
        return true;
      }
      catch (Exception)
      {
      }
      // Reached only when scanning threw, for example on a piece shorter than three characters or
      // on null input; result is replaced by what the inherited parser gives.
      return TryParse<Telemetry>(serializedContent, out result);
    }

    public SportVisionTypeNames GetTypeName()
    {
      return SportVisionTypeNames.Telemetry;
    }
  }
}
