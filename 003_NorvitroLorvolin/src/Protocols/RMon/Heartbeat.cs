/*
 * RMon "F" record: five race-status fields read from positions 1 to 5 after unquoting, with the
 * flag text mapped onto FlagType.
 */
using System;

namespace Norvitro.Lorvolin.Protocols.RMon
{
  public class Heartbeat : RMonMessage, IRMonMessage
  {
    public string lapsToGo { get; set; }
    public string clock { get; set; }
    public string raceTime { get; set; }
    public string timeToGo { get; set; }
    public string flag { get; set; }

    public FlagType flagType
    {
      get
      {
        FlagType type = FlagType.Unknown;
        // Enum.TryParse matches case-sensitively against FlagType names or numbers; the setter
        // writes the enum name, so a set followed by a get round-trips.
        Enum.TryParse<FlagType>(this.flag, out type);
        return type;
      }
      set
      {
        flag = value.ToString();
      }
    }

    public Heartbeat()
    {
      this.RmonType = RMonMessageType.F;
    }
    public Heartbeat(string[] fields)
      : base(fields)
    {
      // Fewer than six fields leaves every property null instead of throwing.
      if (fields == null || fields.Length < 6)
        return;
      this.lapsToGo = Utils.Destringify(fields[1]);
      this.timeToGo = Utils.Destringify(fields[2]);
      this.clock = Utils.Destringify(fields[3]);
      this.raceTime = Utils.Destringify(fields[4]);
      this.flag = Utils.Destringify(fields[5]);
    }

    //metodo util para testing
    public static Heartbeat FromString(string csv)
    {
      // A plain comma split with no quote handling, unlike RMonFactory.ToRMon.
      string[] arr = csv.Split(',');
      if (arr == null || arr.Length < 6)
        return null;
      else
        return new Heartbeat(arr){ Message = csv};

    }

    public override string GetId()
    {
      // Every heartbeat shares the id "0", and SetId discards its value, so Id cannot be changed.
      return "0";
    }
    public override void SetId(string value)
    {
    }

  }
}
