/*
 * Request base class that adds a single forceNoCache flag to derived requests.
 */
namespace Norvitro.DataPlatform.API.Types
{
    public class CacheableRequest
    {
        public bool forceNoCache { get; set; }
    }
}
