/*
 * Holds one announcement message whose fields are read by position from the base class's Data
 * after base(fields) runs; the Id read here is what GetId returns and what SetId replaces.
 */
using ServiceStack.Text;
using System;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class AlertMessage : MLPMessageBase, IMLPMessage
    {
        public string Id { get; set; }
        public string Action { get; set; }
        public string Priority { get; set; }
        public int Timestamp { get; set; }
        public string TimestampString { get; set; }
        public string Text { get; set; }

        public AlertMessage() { }
        public AlertMessage(string[] fields) : base(fields)
        {
            Id = Data[0];
            Action = Data[1];
            Priority = Data[2];
            // Data[3] is decoded twice, once as a number and once as a date-time string, so both
            // forms always come from the same field.
            Timestamp = Utils.FromHexToNumber(Data[3]);
            TimestampString = Utils.FromHexToDateTimeString(Data[3]);
            
        }

        override public string GetId()
        {
            return Id;
        }

        override public void SetId(string value)
        {
            Id = value;
        }
    }
}
