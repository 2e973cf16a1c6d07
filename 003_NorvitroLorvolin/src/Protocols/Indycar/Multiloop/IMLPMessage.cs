/*
 * Lets Multiloop messages read and replace their Id through a get and set method pair.
 */
namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public interface IMLPMessage
    {
        string GetId();
        void SetId(string value);
    }
}
