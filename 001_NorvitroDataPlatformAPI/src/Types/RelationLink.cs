/*
 * Plain data holder describing a link by url, title, relation and content type.
 */
namespace Norvitro.DataPlatform.API.Types
{
    public class RelationLink
    {
        public string url { get; set; }
        public string title { get; set; }
        public string relation { get; set; }
        public string contenttype { get; set; }
    }
}
