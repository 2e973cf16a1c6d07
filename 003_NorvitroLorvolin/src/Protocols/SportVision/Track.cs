/*
 * Plain track record holding an id, a name, a length, a city id and a location, with no XML
 * attributes.
 */
namespace Norvitro.Lorvolin.Protocols.SportVision
{
  public class Track
  {
    public int ID { get; set; }

    public string Name { get; set; }

    public int Length { get; set; }

    public int CityID { get; set; }

    public string Location { get; set; }

  }
}
