/*
 * Event description record built from multiloop fields. The start time is converted from
 * hexadecimal, and the Id joins event name and round.
 */
namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class EventInfoMessage : MLPMessageBase, IMLPMessage
    {

        public string EventName { get; set; }
        public string EventRound { get; set; }
        public string RunName { get; set; }
        public string RunType { get; set; }

        public string StartTimeDate { get; set; }

        public EventInfoMessage() : base() { }
        /// <summary>
        /// Needs at least nine fields, since Data[4] is read.
        /// </summary>
        public EventInfoMessage(string[] fields)
            : base(fields)
        {
            EventName = Data[0];
            EventRound = Data[1];
            RunName = Data[2];
            RunType = Data[3];
            StartTimeDate = Utils.FromHexToDateTimeString(Data[4]);
        }

        public override string GetId()
        {
            return EventName + "_" + EventRound;
        }

        /// <summary>
        /// The body is empty, so assigning Id has no effect.
        /// </summary>
        public override void SetId(string value)
        {
        }
    }
}
