/*
 * Exposes four readings of an acceleration packet, each read from the packet bytes through
 * SafeArray and GetInt16BigE at offsets 0, 2, 4 and 6 and widened to int.
 */
using Norvitro.Lorvolin.Protocols.Cosworth;
using ServiceStack.Text;

namespace Norvitro.Lorvolin.Protocols.Cosworth
{
    public class CosworthAccelerationPacket : CosworthData, ICosworthData
    {
        public int vert_accel
        {
            get { return SafeArray().GetInt16BigE(0); }
        }
        public int long_accel
        {
            get { return SafeArray().GetInt16BigE(2); }
        }
        public int lat_accel
        {
            get { return SafeArray().GetInt16BigE(4); }
        }        
        public int gps_speed
        {
            get { return SafeArray().GetInt16BigE(6); }
        }
        
    }
}
