/*
 * RMon "C" record pairing a class number with its description, keyed by the number.
 */
using System;

namespace Norvitro.Lorvolin.Protocols.RMon
{
  public class RaceClass : RMonMessage, IRMonMessage
  {
    public int Number { get; set; }
    public string Description { get; set; }

    public RaceClass()
    {
      this.RmonType = RMonMessageType.C;
    }
    public RaceClass(string[] fields)
      : base(fields)
    {
      try
      {
        int num = 0;
        // Non-numeric text gives 0, so such classes all share Id "0".
        this.Number = int.TryParse(fields[1], out num) ? num : 0;
        this.Description = fields[2];
      }
      catch (Exception)
      { }
    }
    public override string GetId()
    {
      return Number.ToString();
    }
    public override void SetId(string value)
    {
      int num = 0;
      // An unparsable id sets Number to 0.
      this.Number = int.TryParse(value, out num) ? num : 0;
    }
  }
}
