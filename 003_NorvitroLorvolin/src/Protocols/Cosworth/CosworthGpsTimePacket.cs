/*
 * Reads two values at offsets 0 and 4 through GetUInt32BigE and casts them to int, then scales
 * them: time by 100 (12345 gives 123.45) and altitude by 10 (1234 gives 123.4).
 */
using Norvitro.Lorvolin.Protocols.Cosworth;
using ServiceStack.Text;

namespace Norvitro.Lorvolin.Protocols.Cosworth
{
    public class CosworthGpsTimePacket : CosworthData, ICosworthData
    {
        public int gps_time
        {
            get { return (int)SafeArray().GetUInt32BigE(0); }
        }

        public int altitude
        {
            get { return (int)SafeArray().GetUInt32BigE(4); }
        }

        public float gps_time_sec
        {
            get { return gps_time / 100f; }
        }

        public float altitude_m
        {
            get { return altitude / 10f; }
        }
    }
}
