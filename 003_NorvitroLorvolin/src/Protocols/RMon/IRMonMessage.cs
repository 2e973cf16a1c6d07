/*
 * Lets RMon messages read and replace their Id through a get and set method pair.
 */
namespace Norvitro.Lorvolin.Protocols.RMon
{
    public interface IRMonMessage
    {
        string GetId();
        void SetId(string value);
    }
}
