/*
 * XML shape of starting_grid: a count attribute and repeated starting_grid_position children,
 * whose position, car, row, side and time are elements named after the properties, plus RaceID.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Norvitro.Lorvolin.Protocols.SportVision
{
  [XmlRoot("starting_grid")]
  public class StartingGrid : RaceData
  {
    [XmlAttribute]
    public int Count { get; set; }

    [XmlElement("starting_grid_position")]
    public List<StartingGridPosition> Items { get; set; }
  }

  [XmlRoot("starting_grid_position")]
  public class StartingGridPosition
  {
    public int Position { get; set; }

    public string Car { get; set; }

    public int Row { get; set; }

    public string Side { get; set; }

    public int Time { get; set; }

  }
}
