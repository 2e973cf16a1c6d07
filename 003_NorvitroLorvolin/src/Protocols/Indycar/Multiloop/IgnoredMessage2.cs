/*
 * Wraps a message without reading any of its fields; GetId always returns "0", while SetId stores
 * the given value in MessageID.
 */
using ServiceStack.Text;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class IgnoredMessage2 : MLPMessageBase, IMLPMessage
    {
        public IgnoredMessage2() { }
        public IgnoredMessage2(string[] fields) : base(fields) { }

        override public string GetId()
        {
            return "0";
        }

        override public void SetId(string value)
        {
            this.MessageID = value;
        }
    }
}
