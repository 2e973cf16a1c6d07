/*
 * RMon "G" record with position, registration, lap count and total time; the position, not the
 * registration, is its key.
 */
using System;

namespace Norvitro.Lorvolin.Protocols.RMon
{
  public class RaceUpdate : RMonMessage, IRMonMessage
  {
    public int Position { get; set; }
    public string RegistrationNumber { get; set; }
    public int Laps { get; set; }
    public string TotalTime { get; set; }

    public RaceUpdate()
    {
      this.RmonType = RMonMessageType.G;
    }
    public RaceUpdate(string[] fields)
      : base(fields)
    {
      try
      {
        //Asignar propiedades simples
        int num = 0;
        // A non-numeric position or lap count reads as 0.
        Position = int.TryParse(fields[1], out num) ? num : 0;
        RegistrationNumber = fields[2];
        Laps = int.TryParse(fields[3], out num) ? num : 0;
        // TotalTime is kept as given, with no "59:59.999" substitution as in Passing.
        TotalTime = fields[4];
      }
      catch (Exception)
      { }
    }

    /// <summary>
    /// The position is the record's id, through Id and IRMonMessage alike.
    /// </summary>
    public override string GetId()
    {
      return Position.ToString();
    }
    public override void SetId(string value)
    {
      int num = 0;
      // An unparsable id sets Position to 0.
      this.Position = int.TryParse(value, out num) ? num : 0;
    }
  }
}
