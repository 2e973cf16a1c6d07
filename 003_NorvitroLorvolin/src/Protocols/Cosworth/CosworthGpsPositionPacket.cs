/*
 * Reads two int values from the packet bytes at offsets 0 and 4 and also offers each divided by
 * 10,000,000 as a float, so a raw 515000000 yields 51.5.
 */
using Norvitro.Lorvolin.Protocols.Cosworth;
using ServiceStack.Text;

namespace Norvitro.Lorvolin.Protocols.Cosworth
{
    public class CosworthGpsPositionPacket : CosworthData, ICosworthData
    {
        public int gps_lat
        {
            get { return SafeArray().GetInt32BigE(0); }
        }

        public int gps_long
        {
            get { return SafeArray().GetInt32BigE(4); }
        }

        public float gps_lat_deg
        {
            get { return gps_lat / 10000000f; }
        }

        public float gps_long_deg
        {
            get { return gps_long / 10000000f; }
        }
    }
}
