/*
 * Holds a free-text message taken from Data[2]; its id is the base class's SequenceNumber, and
 * SetId does nothing.
 */
using ServiceStack.Text;
using System;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class TextMessage : MLPMessageBase, IMLPMessage
    {
        public string message { get; set; }
        /// <summary>
        /// This field is separate from GetId, which returns SequenceNumber rather than this value.
        /// </summary>
        public int ID = 0;

        public TextMessage() { }
        public TextMessage(string[] fields) : base(fields)
        {
            // Only index 2 is read, so a record with fewer Data positions throws.
            message = Data[2];
        }

        /// <summary>
        /// Builds a TextMessage; lines with fewer than five parts give null.
        /// </summary>
        public static TextMessage FromString(string csv, char sep = '¦')
        {
            string[] splitted = csv.Split(sep);
            if (splitted == null || splitted.Length < 5) return null;

            return new TextMessage(splitted);
        }

        override public string GetId()
        {
            return this.SequenceNumber;
        }

        override public void SetId(string value)
        {

        }
    }
}
