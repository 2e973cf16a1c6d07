/*
 * Wraps an update record without reading any of its fields; FromString filters out short lines,
 * every instance reports the shared static ID "0", and SetId ignores its value.
 */
using ServiceStack.Text;
using System;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class UpdateMessage : MLPMessageBase, IMLPMessage
    {
        public static string ID = "0";

        public UpdateMessage() { }
        /// <summary>
        /// The body is empty, so whatever the base constructor does with fields is the whole parse.
        /// </summary>
        public UpdateMessage(string[] fields) : base(fields)
        {
            
        }

        /// <summary>
        /// Builds an UpdateMessage and returns null when the split yields fewer than five parts.
        /// </summary>
        public static UpdateMessage FromString(string csv, char sep = '¦')
        {
            string[] splitted = csv.Split(sep);
            if (splitted == null || splitted.Length < 5) return null;

            return new UpdateMessage(splitted);
        }

        override public string GetId()
        {
            return ID;
        }

        override public void SetId(string value)
        {
        }
    }
}
