/*
 * Multiloop message that keeps only the base fields, with no further parsing.
 */
namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class PlainMessage : MLPMessageBase, IMLPMessage
    {
        public PlainMessage(string[] fields) : base(fields)
        {
        }
    }
}
