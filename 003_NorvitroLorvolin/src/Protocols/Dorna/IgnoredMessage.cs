/*
 * Type '99' message that holds raw data unparsed, because Parse sets Data directly and skips the
 * base constructor's stripping.
 */
namespace Norvitro.Lorvolin.Protocols.Dorna
{
    public class IgnoredMessage : DornaMessageBase
    {

        public IgnoredMessage()
        {
            MessageType = "99";
        }

        public IgnoredMessage Parse(string data)
        {

            return new IgnoredMessage() { 
                     Data = data
                   };
        }
    }
}
