/*
 * Exposes two blacklist endpoints over OrmLite. BlacklistCheck goes to IsBlacklisted, which counts
 * BlacklistInfo rows matching the given ip or path. BlacklistRequest needs the "torroza"
 * permission and returns every row sorted by path.
 */
using ServiceStack;
using Norvitro.DataPlatform.API.Types;
using System.Collections.Generic;
using System.Linq;
using ServiceStack.OrmLite;

namespace Norvitro.DataPlatform.API.Services
{
    [Route("/api/blacklist/check")]
    public class BlacklistCheck : IReturnVoid
    {
        public string ip { get; set; }
        public string path { get; set; }
    }

    [RequiredPermission("torroza")]
    [Route("/api/blacklist")]
    public class BlacklistRequest : IReturnVoid
    {
    }

    public class BlacklistService : Service
    {
        public bool Any(BlacklistCheck request)
        {
            return IsBlacklisted(request.ip, request.path);
        }

        public List<BlacklistInfo> Any(BlacklistRequest request)
        {
            // Select loads the whole table first; the sort by path then runs in memory with LINQ,
            // not in SQL.
            return Db.Select<BlacklistInfo>().OrderBy(a => a.path).ToList();
        }

        /// <summary>
        /// Each non-empty argument adds an OR condition, so a row that matches either ip or path
        /// counts. If both are empty, no condition is added, the count covers the whole table, and
        /// any row at all makes the result true.
        /// </summary>
        public bool IsBlacklisted(string ip, string path = null)
        {
            var q = OrmLiteConfig.DialectProvider.SqlExpression<BlacklistInfo>();
            if (ip.HasValue()) q.Or(a => a.ip == ip);
            if (path.HasValue()) q.Or(a => a.path == path);
            return Db.Count(q) > 0;
        }
    }
}
