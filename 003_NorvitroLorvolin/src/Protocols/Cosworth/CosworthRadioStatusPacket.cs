/*
 * Decodes a radio status packet: byte 0 as a plain number, bit 0 of byte 1 as hasIP, a
 * GetUInt16BigE value at offset 2 and a GetInt32BigE value at offset 4.
 */
using Norvitro.Lorvolin.Protocols.Cosworth;
using ServiceStack.Text;

namespace Norvitro.Lorvolin.Protocols.Cosworth
{
    public class CosworthRadioStatusPacket : CosworthData, ICosworthData
    {
        public int radioStatus
        {
            get { return SafeArray()[0]; }
        }
        public bool hasIP
        {
            get { return SafeArray()[1].GetBit(0); }
        }
        public int baseStationID
        {
            get { return SafeArray().GetUInt16BigE(2); }
        }
        public int meanRSSI
        {
            get { return SafeArray().GetInt32BigE(4); }
        } 
    }
}
