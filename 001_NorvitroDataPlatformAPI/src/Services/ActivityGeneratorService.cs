using ServiceStack;
using Norvitro.DataPlatform.API.Types;
using ServiceStack.OrmLite;
using System.Collections.Concurrent;
using ServiceStack.Host;
using ServiceStack.Web;
using ServiceStack.Script;

namespace Norvitro.DataPlatform.API.Services
{
    public class ActivityGeneratorService : TorrozaService
    {
    }
}
