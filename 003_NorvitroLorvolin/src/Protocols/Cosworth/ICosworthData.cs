/*
 * Gives each decoded Cosworth message a read-only Id, message code and type, plus a settable car
 * number and tick timestamp.
 */
namespace Norvitro.Lorvolin.Protocols.Cosworth
{
    public interface ICosworthData
    {
        string Id { get; }
        int carNumber { get; set; }

        CosworthMessageCodes MessageCode { get; }

        CosworthMessageTypes MessageType { get; }

        long timestamp_ticks { get; set; }
    }
}
