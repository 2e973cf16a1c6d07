/*
 * Base for every Cosworth record. LoadBytes splits a record into two 4-byte timestamp words, a
 * 4-byte CAN id and the remaining payload. SafeArray hands subclasses that payload, or eight zero
 * bytes when it is null. The CAN id serves as both message type and message code through enum
 * casts.
 */
using System;
using System.Linq;

namespace Norvitro.Lorvolin.Protocols.Cosworth
{
  public class CosworthData : ICosworthData
  {
    protected bool HaveData()
    {
      if (data == null)
      {
        return false;
      }
      return true;
    }

    protected byte[] SafeArray()
    {
      // A new array on each call, so writes into it are lost.
      return HaveData() ? data : new byte[8];
    }

    /// <summary>
    /// Static and writable; CosworthBundle uses it as both record size and stride, so changing it
    /// changes how every frame is split.
    /// </summary>
    public static int DefaultDataSize = 20;

    public string Id
    {
      get
      {
        // Car 5 gives "05_" followed by the code's enum name, or its number when the code has no
        // name.
        return carNumber.ToString("00") + "_" + MessageCode.ToString();
      }
    }

    public uint timestampSeconds { get; set; }
    public uint timestampFraction { get; set; }
    public uint canID { get; set; }

    public int carNumber { get; set; }
    public CosworthMessageTypes MessageType { get { return (CosworthMessageTypes)this.canID; } }
    public CosworthMessageCodes MessageCode { get { return (CosworthMessageCodes)this.canID; } }
    public byte[] data { get; set; }
    public string timestamp { get; set; }
    public long timestamp_ticks { get; set; }
    public long counter { get; set; }

    public int byteSize
    {
      get
      {
        return data == null ? 0 : data.Length;
      }
    }

    public CosworthData()
    {
      // Twenty zero bytes give zero timestamps, a canID of 0 and an 8-byte zero payload.
      this.LoadBytes(new Byte[DefaultDataSize]);
    }

    public CosworthData(byte[] bytes)
    {
      this.LoadBytes(bytes);
    }

    public void LoadBytes(byte[] bytes)
    {
      this.timestampSeconds = bytes.GetUInt32BigE(0);
      this.timestampFraction = bytes.GetUInt32BigE(4);
      this.canID = bytes.GetUInt32BigE(8);
      // Local clock time at parsing, kept apart from the record's own timestampSeconds and
      // timestampFraction.
      this.timestamp = DateTime.Now.ToString("s");
      this.timestamp_ticks = DateTime.Now.Ticks;
      // Everything after byte 12; a 20-byte record leaves the 8 bytes the message classes read.
      this.data = bytes.Skip(12).ToArray();
    }
  }
}
