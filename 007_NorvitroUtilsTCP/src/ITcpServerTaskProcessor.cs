namespace Norvitro.Utils.TCP
{
    public interface ITcpServerTaskProcessor
    {
        string ProcessMessage(string message, string requestor = "");
    }

    // To avoid object housekeeping overheads instance the user defined object in each socket connection
    public interface ITcpServerTaskProcessorBuilder<ITcpServerTaskProcessor>
    {
        ITcpServerTaskProcessor CreateInstance();
    }
}
