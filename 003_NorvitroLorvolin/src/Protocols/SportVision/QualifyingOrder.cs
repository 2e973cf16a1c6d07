/*
 * XML shape of qualifying_order: a count attribute and repeated qualifying_order_position
 * children, each with Position and Car elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Norvitro.Lorvolin.Protocols.SportVision
{
  [XmlRoot("qualifying_order")]
  public class QualifyingOrder
  {
    [XmlAttribute]
    public int Count { get; set; }

    /// <summary>
    /// XmlElement on a list puts the items directly under the root, with no wrapper element.
    /// </summary>
    [XmlElement("qualifying_order_position")]
    public List<QualifyingOrderPosition> Items { get; set; }
  }

  /// <summary>
  /// This root name applies only when a position is serialized alone; inside the list, the element
  /// name comes from Items.
  /// </summary>
  [XmlRoot("qualifying_order_position")]
  public class QualifyingOrderPosition
  {
    public int Position { get; set; }

    public int Car { get; set; }
  }
}
