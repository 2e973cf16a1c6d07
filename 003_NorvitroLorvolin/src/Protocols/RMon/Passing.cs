/*
 * RMon "J" record for a car crossing the line, keyed by registration number, carrying lap and
 * total time text.
 */
using System;

namespace Norvitro.Lorvolin.Protocols.RMon
{
  public class Passing : RMonMessage, IRMonMessage
  {
    public string RegistrationNumber { get; set; } //Numero de registro
    public string LapTime { get; set; }
    public string TotalTime { get; set; }

    public Passing()
    {
      this.RmonType = RMonMessageType.J;
    }
    public Passing(string[] fields)
      : base(fields)
    {
      // A short field array stops at the first missing index, leaving the later properties null.
      try
      {
        //Asignar propiedades simples
        RegistrationNumber = fields[1];
        // Times ending in "59:59.999" become "---"; any other text is kept unchanged.
        LapTime = fields[2].EndsWith("59:59.999") ? "---" : fields[2];
        TotalTime = fields[3].EndsWith("59:59.999") ? "---" : fields[3];
      }
      catch (Exception)
      { }
    }
    public override string GetId()
    {
      return RegistrationNumber;
    }
    /// <summary>
    /// SetId discards its value, so Id cannot be reassigned.
    /// </summary>
    public override void SetId(string value)
    {
    }


  }
}
