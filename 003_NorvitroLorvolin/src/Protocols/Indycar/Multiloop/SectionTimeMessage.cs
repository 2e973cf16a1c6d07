/*
 * Section timing record built from multiloop fields, converting id, times and last lap from
 * hexadecimal. Its Id is the decimal unique id.
 */
namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class SectionTimeMessage : MLPMessageBase, IMLPMessage
    {

        // Times
        public string carNumber { get; set; }
        public string uniqueID { get; set; }
        public string sectionID { get; set; }
        public string elapsedTime { get; set; }
        public string lastSectionTime { get; set; }
        public int lastLap { get; set; }
        public SectionTimeMessage() : base() { }
        /// <summary>
        /// Reads Data[0] through Data[5], so at least ten fields are needed.
        /// </summary>
        public SectionTimeMessage(string[] fields)
            : base(fields)
        {
            carNumber = Data[0];
            uniqueID = Utils.FromHexToNumberString(Data[1]);
            sectionID = Data[2];
            elapsedTime = Utils.FromHexToTimeSpanString(Data[3], true);
            lastSectionTime = Utils.FromHexToTimeSpanString(Data[4], true);
            lastLap = Utils.FromHexToNumber(Data[5]);
        }

        public override string GetId()
        {
            // Messages with the same unique id share an Id across sections.
            return uniqueID;
        }

        /// <summary>
        /// The body is empty, so assigning Id has no effect.
        /// </summary>
        public override void SetId(string value)
        {
        }
    }
}
