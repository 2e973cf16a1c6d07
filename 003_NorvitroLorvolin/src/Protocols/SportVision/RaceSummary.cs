/*
 * XML shape of race_summary. Most counters use snake_case elements, while Flag, Leaders and
 * Cautions keep their property names.
 */
using System;
using System.Xml.Serialization;

namespace Norvitro.Lorvolin.Protocols.SportVision
{
  [XmlRoot("race_summary")]
  public class RaceSummary : RaceData
  {
    public string Flag { get; set; }
    [XmlElement("start_time")]
    public DateTime StartTime { get; set; }
    /// <summary>
    /// XmlIgnore keeps the serializer off the TimeSpan, so the text goes through ElapsedTimeText.
    /// TimeSpan.Parse throws on malformed text, which fails the whole deserialization, and spans
    /// over a day write as "1.02:00:00".
    /// </summary>
    [XmlIgnore]
    public TimeSpan ElapsedTime { get; set; }
    /// <summary>
    /// The elapsed_time element's text, such as "01:23:45", read into ElapsedTime.
    /// </summary>
    [XmlElement("elapsed_time")]
    public string ElapsedTimeText { get { return ElapsedTime.ToString(); } set { ElapsedTime = TimeSpan.Parse(value); } }
    [XmlElement("average_speed")]
    public float AverageSpeed { get; set; }
    [XmlElement("cars_running")]
    public int CarsRunning { get; set; }
    [XmlElement("cars_started")]
    public int CarsStarted { get; set; }
    [XmlElement("cars_on_lead_lap")]
    public int CarsOnLeadLap { get; set; }
    public int Leaders { get; set; }
    [XmlElement("lead_changes")]
    public int LeadChanges { get; set; }
    [XmlElement("laps_scheduled")]
    public int LapsScheduled { get; set; }
    [XmlElement("laps_completed")]
    public int LapsCompleted { get; set; }
    public int Cautions { get; set; }
    [XmlElement("caution_laps")]
    public int CautionLaps { get; set; }
  }
}
