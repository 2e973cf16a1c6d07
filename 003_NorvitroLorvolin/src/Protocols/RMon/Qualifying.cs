/*
 * RMon "H" record giving a qualifying position, a car registration, a best lap number and a best
 * lap time, keyed by position.
 */
using System;

namespace Norvitro.Lorvolin.Protocols.RMon
{
  public class Qualifying : RMonMessage, IRMonMessage
  {
    public int Position { get; set; }
    public string RegistrationNumber { get; set; } //Numero de registro
    public int BestLap { get; set; } //Numero de lap
    public string BestLapTime { get; set; }

    public Qualifying()
    {
      this.RmonType = RMonMessageType.H;
    }
    public Qualifying(string[] fields)
      : base(fields)
    {
      try
      {
        //Asignar propiedades simples
        int num = 0;
        // Non-numeric text gives 0, so "P1" reads as position 0; num is reused for both parses.
        Position = int.TryParse(fields[1], out num) ? num : 0;
        BestLap = int.TryParse(fields[3], out num) ? num : 0;
        RegistrationNumber = fields[2];
        // A time ending in "59:59.999" becomes "---", as in Passing.
        BestLapTime = fields[4].EndsWith("59:59.999") ? "---" : fields[4];
      }
      catch (Exception)
      { }
    }
    /// <summary>
    /// Records with the same position share an Id.
    /// </summary>
    public override string GetId()
    {
      return Position.ToString();
    }
    public override void SetId(string value)
    {
      int num = 0;
      // An unparsable id sets Position to 0.
      Position = int.TryParse(value, out num) ? num : 0;
    }

  }
}
