/*
 * Serves /api/activity/levels by reading ActivityLogLevel rows through OrmLite on the inherited Db
 * connection. The request DTO has no fields, so nothing filters the result.
 */
using System.Collections.Generic;
using System.Linq;
using ServiceStack;
using Norvitro.DataPlatform.API.Types;
using ServiceStack.OrmLite;

namespace Norvitro.DataPlatform.API.Services
{
    [Route("/api/activity/levels")]
    public class ActivityLogLevelRequest
    { 
    }

    public class ActivityLogLevelService : TorrozaService
    {
        public List<ActivityLogLevel> Get(ActivityLogLevelRequest request)
        { 
            // The expression has only an ORDER BY, so every row comes back sorted by Id in
            // ascending order.
            var q = OrmLiteConfig.DialectProvider.SqlExpression<ActivityLogLevel>();
            q.OrderBy(l => l.Id);
            return Db.Select<ActivityLogLevel>(q);
        }
    }
}
