/*
 * Parses one Cosworth frame: a 9-byte header followed by fixed-size records, each turned into a
 * CosworthData subclass chosen by the code inside it. LoadBytes reads the header and checks that
 * the length field leaves a whole number of records. For each record it reads the code, builds the
 * matching class, stamps the header's car number on it and hands it a copy of the record's bytes.
 * Records with unknown codes, or that throw while parsing, are skipped, so dataMessages may hold
 * fewer entries than records. CWUtils supplies the bit test the message classes use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvitro.Lorvolin.Protocols.Cosworth
{
  public class CosworthBundle
  {
    public string Id
    {
      get
      {
        // Keyed by the first record's timestampSeconds padded to nine digits, so 1234 gives
        // "000001234"; with no records the id is "0".
        return (this.dataMessages != null && this.dataMessages.Count > 0) ? (this.dataMessages[0] as CosworthData).timestampSeconds.ToString("000000000") : "0";
      }
    } 

    public CosworthHeader header { get; set; }

    public List<ICosworthData> dataMessages { get; set; }
    
    public byte[] bytes { get; set; }

    public long counter { get; set; }
    public string timestamp { get; set; }
    public long timestamp_ticks { get; set; }

    /// <summary>
    /// Passing null through LoadBytes leaves header null and dataMessages empty.
    /// </summary>
    public CosworthBundle()
      : this((byte[])null)
    {
      this.timestamp = DateTime.Now.ToString("s");
      this.timestamp_ticks = DateTime.Now.Ticks;
    }

    public CosworthBundle(byte[] data)
    {
      this.timestamp = DateTime.Now.ToString("s");
      this.timestamp_ticks = DateTime.Now.Ticks;
      LoadBytes(data);
    }

    public void LoadBytes(byte[] data)
    {
      this.bytes = data;
      // Each call builds a fresh list, so reloading drops earlier messages.
      dataMessages = new List<ICosworthData>();

      if (bytes != null)
      {
        header = new CosworthHeader();

        // Header layout: a 4-byte delimiter, a 2-byte length at offset 4, the packet type byte at
        // 6 and a 2-byte car number at 7, so records start at offset 9.
        header.delimiter = (int)bytes.GetUInt32BigE(0);
        header.length = bytes.GetUInt16BigE(4);
        header.packetType = bytes[6];
        header.carNumber = bytes.GetUInt16BigE(7);

        // The length field counts 3 bytes more than the records. A length of 43 gives recordBytes
        // 40: two 20-byte records at offsets 9 and 29. A length that leaves a remainder discards
        // the whole frame.
        int recordBytes = header.length - 3;
        if (recordBytes > 3 && recordBytes % CosworthData.DefaultDataSize == 0)
        {
          for (int index = 0; index < recordBytes; index += CosworthData.DefaultDataSize)
          {
            // The catch is per record, so after one record fails the later records are still
            // tried.
            try
            {
              CosworthData message = null;
              // Offset 17 is the record start (9) plus the 8 bytes of timestamps, which is where
              // CosworthData.LoadBytes later reads canID from the same bytes.
              CosworthMessageCodes messageCode = (CosworthMessageCodes)bytes.GetUInt32BigE(17 + index);

              if (messageCode == CosworthMessageCodes.x7C0)
                message = new CW_7C0();
              else if (messageCode == CosworthMessageCodes.x7C1)
                message = new CW_7C1();
              else if (messageCode == CosworthMessageCodes.x7C2)
                message = new CW_7C2();
              else if (messageCode == CosworthMessageCodes.x7C3)
                message = new CW_7C3();
              else if (messageCode == CosworthMessageCodes.x7C4)
                message = new CW_7C4();
              else if (messageCode == CosworthMessageCodes.x7C5)
                message = new CW_7C5();
              else if (messageCode == CosworthMessageCodes.x7C6)
                message = new CW_7C6();
              else if (messageCode == CosworthMessageCodes.x7C7)
                message = new CosworthAccelerationPacket();
              else if (messageCode == CosworthMessageCodes.x7C8)
                message = new CosworthGpsTimePacket();
              else if (messageCode == CosworthMessageCodes.x7C9)
                message = new CosworthGpsPositionPacket();
              else if (messageCode == CosworthMessageCodes.x7D0)
                message = new CosworthLoopPacket();
              else if (messageCode == CosworthMessageCodes.x7E1)
                message = new CosworthRadioStatusPacket();

              if (message != null)
              {
                message.carNumber = header.carNumber;
                // Copies up to 20 bytes starting at the record; Skip and Take give a shorter copy
                // on a truncated buffer instead of throwing.
                message.LoadBytes(data.Skip(index + 9).Take(CosworthData.DefaultDataSize).ToArray());
                this.dataMessages.Add(message);
              }
            }
            catch (Exception)
            { }
          }
        }
      }
    }
  }

  public class CosworthHeader
  {
    public int delimiter { get; set; }
    public int length { get; set; }
    public byte packetType { get; set; }
    public int carNumber { get; set; }

  }

  public static class CWUtils
  {
    /// <summary>
    /// Bit 0 is the lowest: for 0x05, bits 0 and 2 read as set.
    /// </summary>
    public static bool GetBit(this byte b, int bitNumber)
    {
      return (b & (1 << bitNumber)) != 0;
    }
  }
}
