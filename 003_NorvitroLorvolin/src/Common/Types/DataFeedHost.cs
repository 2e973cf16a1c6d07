/*
 * Plain data record for a named host and port, linked to a settings record by DataFeedSettingsId,
 * with no behaviour.
 */
namespace Norvitro.Lorvolin.Common.Types
{
    public class DataFeedHost
    {
        public long Id { get; set; }
        public string DataFeedSettingsId { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }

        public DataFeedHost()
        {
        }
    }
}
