/*
 * Lap progress record built from multiloop fields. Lap number and unique id become decimal
 * strings, and elapsed time is stored as a number and formatted when read.
 */
namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class LapProgressMessage : MLPMessageBase, IMLPMessage
    {

        public static string ID = "0";

        public string car { get; set; }
        public string uniqueID { get; set; }
        public string lapNumber { get; set; }
        public int elapsedTime10ThouSec { get; set; }
        /// <summary>
        /// Converts the stored number back to uppercase hex on every read, so 255 becomes 'FF',
        /// then formats that hex as a time span.
        /// </summary>
        public string elapsedTime { get { return Utils.FromHexToTimeSpanString(elapsedTime10ThouSec.ToString("X"), true); } }
        public int leadChangeIndex { get; set; }
        public LapProgressMessage() : base() { }
        /// <summary>
        /// There is no GetId override, so Id is the MessageID; needs at least nine fields.
        /// </summary>
        public LapProgressMessage(string[] fields) : base(fields)
        {
            car = Data[0];
            uniqueID = Utils.FromHexToNumberString(Data[1]);
            lapNumber = Utils.FromHexToNumberString(Data[2]);
            elapsedTime10ThouSec = Utils.FromHexToNumber(Data[3]);
            leadChangeIndex = Utils.FromHexToNumber(Data[4]);
        }
    }
}
