/*
 * Subscriber contract with no access modifier, so internal to its assembly: an identifier, an
 * active flag, and sends of string or object messages.
 */
namespace Norvitro.DataPlatform.API.Types
{
    interface ISubscriber
    {
        string Id { get; }
        bool IsActive { get; set; }
        void Send(string message);
        void Send(object message);
    }
}
