/*
 * Declares an empty service class deriving from TorrozaService; it defines no request handlers of
 * its own.
 */
using ServiceStack;
using Norvitro.DataPlatform.API.Types;
using ServiceStack.OrmLite;
using System.Collections.Concurrent;
using ServiceStack.Web;

namespace Norvitro.DataPlatform.API.Services
{
    public class ActivityGeneratorService : TorrozaService
    {
    }
}
