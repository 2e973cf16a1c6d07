/*
 * Typed views over the 8-byte payload that CosworthData keeps after its 12-byte prefix, with one
 * class per message code. Each property reads a fixed offset in that payload through SafeArray, so
 * a missing payload reads as zeros. CosworthBundle picks the class by code and fills it through
 * LoadBytes before any property is read.
 */
namespace Norvitro.Lorvolin.Protocols.Cosworth
{
  public class CW_7C0 : CosworthData, ICosworthData
  {
    /// <summary>
    /// Offsets 0, 2, 4 and 6 take two bytes each and fill the 8-byte payload exactly; Steering is
    /// the only signed read.
    /// </summary>
    public int RPM { get { return SafeArray().GetUInt16BigE(0); } }
    public int Steering { get { return SafeArray().GetInt16BigE(2); } }
    public int Pitot { get { return SafeArray().GetUInt16BigE(4); } }
    public int TankFuel { get { return SafeArray().GetUInt16BigE(6); } }

    public float TankFuelGal
    {
      get
      {
        // Divides by 1000, so a TankFuel of 12500 gives 12.5; zero stays 0.
        return TankFuel > 0 ? ((float)TankFuel / 1000) : 0;
      }
    }
  }

  public class CW_7C1 : CosworthData, ICosworthData
  {
    public byte TireTempFL { get { return SafeArray()[0]; } }
    public byte TireTempFR { get { return SafeArray()[1]; } }
    public byte TireTempRL { get { return SafeArray()[2]; } }
    public byte TireTempRR { get { return SafeArray()[3]; } }
    public byte TirePressureFL { get { return SafeArray()[4]; } }
    public byte TirePressureFR { get { return SafeArray()[5]; } }
    public byte TirePressureRL { get { return SafeArray()[6]; } }
    public byte TirePressureRR { get { return SafeArray()[7]; } }
  }

  public class CW_7C2 : CosworthData, ICosworthData
  {
    /// <summary>
    /// In the default unchecked context, the cast to int turns readings of 2^31 and above negative.
    /// </summary>
    public int TireSensorIdFL { get { return (int)SafeArray().GetUInt32BigE(0); } }
    public int TireSensorIdFR { get { return (int)SafeArray().GetUInt32BigE(4); } }
  }

  public class CW_7C3 : CosworthData, ICosworthData
  {
    public int TireSensorIdRL { get { return (int)SafeArray().GetUInt32BigE(0); } }
    public int TireSensorIdRR { get { return (int)SafeArray().GetUInt32BigE(4); } }
  }

  public class CW_7C4 : CosworthData, ICosworthData
  {
    /// <summary>
    /// Each flag in this class tests only bit 0 of its byte, and the other seven bits are ignored.
    /// </summary>
    public bool tire_type { get { return SafeArray()[0].GetBit(0); } }
    public bool ot_event { get { return SafeArray()[1].GetBit(0); } }
    public int ot_remain { get { return SafeArray()[2]; } }
    public bool ot_status { get { return SafeArray()[3].GetBit(0); } }
    public bool plc { get { return SafeArray()[4].GetBit(0); } }

  }
  public class CW_7C5 : CosworthData, ICosworthData
  {
    /// <summary>
    /// Clamps at 100, so a raw 150 reads as 100; a byte is never negative, so there is no lower
    /// clamp.
    /// </summary>
    public int throttle { get { int val = SafeArray()[0]; return val <= 100 ? val : 100; } }
    /// <summary>
    /// The sbyte cast makes a raw 0xFF read as -1 rather than 255.
    /// </summary>
    public int gear { get { return (sbyte)SafeArray()[1]; } }
    public int brake { get { return SafeArray()[2]; } }
    public int car { get { return SafeArray()[3]; } }
    public int speed { get { return SafeArray()[4]; } }
    public int engine_mode { get { return SafeArray()[5]; } }//engine_mode_list
    /// <summary>
    /// Reads the last two payload bytes, 6 and 7.
    /// </summary>
    public int boost { get { return SafeArray().GetUInt16BigE(6); } }
  }

  public class CW_7C6 : CosworthData, ICosworthData
  {
    /// <summary>
    /// The same int cast as the tire sensor ids applies here.
    /// </summary>
    public int last_beacon_distance { get { return (int)SafeArray().GetUInt32BigE(0); } }
  }
}
