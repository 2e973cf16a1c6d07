/*
 * Reads two values through GetUInt32BigE and casts them to int: loopDistance from offset 0 and
 * loopID from offset 4, the reverse of their declared order.
 */
using Norvitro.Lorvolin.Protocols.Cosworth;
using ServiceStack.Text;

namespace Norvitro.Lorvolin.Protocols.Cosworth
{
    public class CosworthLoopPacket : CosworthData, ICosworthData
    {
        public int loopID
        {
            get { return (int)SafeArray().GetUInt32BigE(4); }
        }
        public int loopDistance
        {
            get { return (int)SafeArray().GetUInt32BigE(0); }
        } 
    }
}
