/*
 * Builds a car timing record from multiloop fields. It converts the unique id and elapsed time
 * from hexadecimal and stamps the record with the local receive time, which also forms its Id.
 */
using System;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class CarTimingMessage : MLPMessageBase, IMLPMessage
    {

        public string CarNumber { get; set; }
        public string UniqueId { get; set; }
        public string TimeLine { get; set; }
        public string Source { get; set; }
        public int ElapsedTime { get; set; }
        public string ElapsedTimeString { get; set; }
        public string TrackStatus { get; set; }

        public string CrossingStatus { get; set; }
        public DateTime Timestamp { get; set; }

        public CarTimingMessage() : base() { }
        /// <summary>
        /// Reads Data[0] through Data[6], so fields needs at least eleven entries. With fewer than
        /// five, the base constructor leaves Data null and this throws.
        /// </summary>
        public CarTimingMessage(string[] fields) : base(fields)
        {
            CarNumber = Data[0];
            UniqueId = Utils.FromHexToNumberString(Data[1]);
            TimeLine = Data[2];
            Source = Data[3];
            ElapsedTime = Utils.FromHexToNumber(Data[4]);
            ElapsedTimeString = Utils.FromHexToTimeSpanString(Data[4], true);
            TrackStatus = Data[5];
            CrossingStatus = Data[6];
            Timestamp = DateTime.Now;
        }

        public override string GetId()
        {
            // Resolution is one second, so two messages for the same car within one second share
            // an Id.
            return CarNumber + ":" + Timestamp.ToString("yyyyMMdd:HHmmss");
        }

        /// <summary>
        /// The body is empty, so assigning Id has no effect.
        /// </summary>
        public override void SetId(string value)
        {
        }

    }
}
