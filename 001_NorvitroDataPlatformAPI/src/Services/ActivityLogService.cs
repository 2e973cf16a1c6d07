/*
 * Serves the activity log over HTTP: it lists entries, counts them per level, marks them read or
 * dismissed and deletes them, and it offers insert helpers for other code. Listing and counting
 * both build their filter through GetExpression, so module, scope, item, read, dismissed, level
 * and keyword rules work the same in both. Counting reruns that filter once for each level.
 * Marking and dismissing load the matching rows, change the flags in memory and write them back
 * with UpdateAll.
 */
using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvitro.DataPlatform.API.Services
{
    [Route("/api/activity/logs")]
    [Route("/api/activity/logs/{module}")]
    [Route("/api/activity/logs/{module}/{scope}")]
    [Route("/api/activity/logs/{module}/{scope}/{item}")]
    public class RequestActivities : IReturn<List<ActivityLogEntry>>
    {
        /// <summary>
        /// A trailing, leading or paired '*' picks the match style in GetExpression; with no '*'
        /// the value must equal ItemId exactly.
        /// </summary>
        public string keyword { get; set; }
        public string module { get; set; }
        public string scope { get; set; }
        public string item { get; set; }
        public int? level { get; set; }
        /// <summary>
        /// When a level is given, true keeps only that level and false keeps that level and every
        /// lower id.
        /// </summary>
        public bool levelMatch { get; set; }
        /// <summary>
        /// Bools default to false, so read and dismissed entries are left out unless these flags
        /// are set.
        /// </summary>
        public bool includeRead { get; set; }
        public bool includeDismissed { get; set; }
        public bool oldestFirst { get; set; }
    }

    [Route("/api/activity/count")]
    [Route("/api/activity/count/{module}")]
    [Route("/api/activity/count/{module}/{scope}")]
    [Route("/api/activity/count/{module}/{scope}/{item}")]
    public class RequestActivityCount : IReturn<List<Tuple<int, string, int>>>
    {
        public string module { get; set; }
        public string scope { get; set; }
        public string item { get; set; }
        public int? level { get; set; }
        public bool levelMatch { get; set; }
        public bool includeRead { get; set; }
        public bool includeDismissed { get; set; }
        public bool oldestFirst { get; set; }
    }

    [Route("/api/activity/read")]
    [Route("/api/activity/read/{ids}")]
    public class MarkAsReadLogs : IReturn<List<long>>
    {
        public List<long> ids { get; set; }
        public bool? unset { get; set; }
    }

    [Route("/api/activity/dismiss")]
    [Route("/api/activity/dismiss/{ids}")]
    public class DismissLogs : IReturn<List<long>>
    {
        public string ids { get; set; }
        public bool? unset { get; set; }
    }

    [Route("/api/activity/delete")]
    [Route("/api/activity/delete/{Id}")]
    public class DeleteActivityLogEntryRequest
    {
        public long?                     Id { get; set; }
        public int?              DaysBeforeNow { get; set; }
        public DateTime? BeforeDateTime { get; set; }
    }

    public class ActivityLogService : TorrozaService
    {
        /// <summary>
        /// The cap applies after ordering, so the default newest-first order returns the latest 100
        /// entries.
        /// </summary>
        const int RESULT_LIMIT = 100;

        public List<ActivityLogEntry> Get(RequestActivities request)
        {
            var _SQL = GetExpression(request);
            if (request.oldestFirst)
                _SQL.OrderBy(x => x.Id);
            else
                _SQL.OrderByDescending(x => x.Id);
            _SQL.Limit(RESULT_LIMIT);
            return Db.Select(_SQL);
        }

        public List<Tuple<int, string, long>> Get(RequestActivityCount request)
        {
            // Each tuple is (level id, level name, count of matching entries); 5 is only the
            // starting capacity.
            List<Tuple<int, string, long>> result = new List<Tuple<int, string, long>>(5);
            var _SQL_level = OrmLiteConfig.DialectProvider.SqlExpression<ActivityLogLevel>();
            _SQL_level.OrderBy("id");
            // With no level, every level row is counted; levelMatch picks a single level,
            // otherwise all levels with an id up to the given one are counted.
            if (request.level.HasValue && request.levelMatch)
                _SQL_level.Where(lvl => lvl.Id == request.level);

            if (request.level.HasValue && !request.levelMatch)
                _SQL_level.Where(lvl => lvl.Id <= request.level);

            var levels = Db.Select(_SQL_level);
            // ConvertTo carries module, scope, item and the read/dismissed flags across;
            // levelMatch is forced to true so each pass counts one exact level rather than a
            // cumulative range.
            var newRequest = request.ConvertTo<RequestActivities>();
            newRequest.levelMatch = true;
            levels.ForEach(delegate(ActivityLogLevel level)
            {
                newRequest.level = level.Id;
                var _SQL = GetExpression(newRequest);
                result.Add(
                    new Tuple<int, string, long>(level.Id, level.Name, Db.Count(_SQL))
                );
            });
            return result;
        }

        public List<long> Any(MarkAsReadLogs request)
        {
            // An empty or missing list returns null rather than an empty list.
            if (!request.ids.HasItems())
                return null;
            var logs = Db.SelectByIds<ActivityLogEntry>(request.ids);
            logs.ForEach(delegate(ActivityLogEntry x)
            {
                // unset=true clears the flag; the read time is stamped either way.
                x.IsRead = !(request.unset.HasValue && request.unset.Value);
                x.TimeRead = DateTime.UtcNow;
            }
                );
            Db.UpdateAll(logs);
            // Echoes the requested ids, including any that matched no row.
            return request.ids;
        }

        public List<long> Any(DismissLogs request)
        {
            if (!request.ids.HasValue())
                return null;

            // The ids arrive as one comma-separated string; parts that do not parse are dropped,
            // so "3,x,5" dismisses 3 and 5.
            var l = request.ids.Split(',');
            var longIds = new List<long>();
            foreach (var p in l)
            {
                long id = -1;
                if (long.TryParse(p, out id))
                {
                    longIds.Add(id);
                }
            }
            var session = GetSession(false);
            // Without a session the dismisser is recorded as an empty string.
            var uname = session != null ? session.UserName : "";
            var logs = Db.SelectByIds<ActivityLogEntry>(longIds);
            logs.ForEach(delegate(ActivityLogEntry x)
            {
                x.IsDismissed = !(request.unset.HasValue && request.unset.Value);
                x.TimeDismissed = DateTime.UtcNow;
                x.DismissedBy = uname;
            }
                );
            Db.UpdateAll(logs);
            // Returns every parsed id, whether or not a row was found.
            return longIds;
        }

        public long Any(DeleteActivityLogEntryRequest request)
        {
            long deleted = 0;
            var _SQL = OrmLiteConfig.DialectProvider.SqlExpression<ActivityLogEntry>();
            // Only the first supplied criterion applies, in the order Id, DaysBeforeNow,
            // BeforeDateTime; with none supplied nothing is deleted and 0 is returned.
            if (request.Id.HasValue)
            {
                _SQL.Where(x => x.Id == request.Id);
                // This branch counts before deleting and returns that count.
                deleted = Db.Count(_SQL);
                Db.Delete(_SQL);
            }
            else if (request.DaysBeforeNow.HasValue)
            {
                // The cutoff is midnight UTC of the day N days back, so with N=7 every entry from
                // that seventh day is kept.
                _SQL.Where(x => x.Timestamp < DateTime.UtcNow.AddDays(-request.DaysBeforeNow.Value).Date);
                deleted = Db.Delete(_SQL);
            }
            else if (request.BeforeDateTime.HasValue)
            {
                _SQL.Where(x => x.Timestamp < request.BeforeDateTime.Value);
                deleted = Db.Delete(_SQL);
            }

            return deleted;
        }

        private SqlExpression<ActivityLogEntry> GetExpression(RequestActivities request)
        {
            var _SQL = OrmLiteConfig.DialectProvider.SqlExpression<ActivityLogEntry>();
            // A numeric value filters by id. Otherwise the name is looked up and used only when
            // exactly one module matches, so an unknown or ambiguous name adds no module filter.
            if (request.module.HasValue())
            {
                int moduleid=0;
                if (Int32.TryParse(request.module,out moduleid))
                    _SQL.Where(x => x.ModuleId == moduleid);
                else
                {
                    var find = Db.Where<PlatformModule>(new { Name = request.module });
                    if (find!=null && find.Count == 1)
                        _SQL.Where(x => x.ModuleId == find[0].Id);
                }
            }
                

            // Follows the same rule as module: a numeric id, or a name with exactly one match,
            // otherwise no filter.
            if (request.scope.HasValue())
            {
                int scopeid = 0;
                if (Int32.TryParse(request.scope, out scopeid))
                    _SQL.Where(x => x.ScopeId == scopeid);
                else
                {
                    var find = Db.Where<PlatformScope>(new {Name = request.scope });
                    if (find != null && find.Count == 1)
                        _SQL.Where(x => x.ScopeId == find[0].Id);
                }
            }
                

            if (request.item.HasValue())
            {
                _SQL.Where(x => x.ItemId == request.item);
            }

            if (!request.includeDismissed)
                _SQL.Where(x => x.IsDismissed == false);

            if (!request.includeRead)
                _SQL.Where(x => x.IsRead == false);

            if (request.level.HasValue)
            {
                if (request.levelMatch)
                    _SQL.Where(x => x.ActivityLevelId == request.level.Value);
                else
                    _SQL.Where(x => x.ActivityLevelId <= request.level.Value);
            }

            // An empty keyword or a lone '*' adds no text filter; the branches below write the
            // stripped keyword back onto the request object.
            if (request.keyword.HasValue() && request.keyword!="*")
            {
                var wildcardCount = request.keyword.Count(x => x == '*');
                // With exactly two stars, the text between the first and last star is searched in
                // Message, ItemId and MessageDetails; for example "*disk*" searches for "disk".
                if (wildcardCount==2)
                {
                    request.keyword = request.keyword.Substring(request.keyword.IndexOf('*')+1, request.keyword.LastIndexOf('*') - request.keyword.IndexOf('*') - 1);
                    _SQL.Where(q => q.Message.Contains(request.keyword) || q.ItemId.Contains(request.keyword) || q.MessageDetails.Contains(request.keyword));
                }
                else if (request.keyword.EndsWith("*"))
                {
                    // Keeps the text up to the first star as a prefix, so "disk*" matches messages
                    // that start with "disk".
                    request.keyword = request.keyword.Substring(0, request.keyword.IndexOf('*'));
                    _SQL.Where(q => q.Message.StartsWith(request.keyword));
                }
                else if (request.keyword.StartsWith("*"))
                {
                    // Everything after the first star becomes a suffix match on Message.
                    request.keyword = request.keyword.Substring(request.keyword.IndexOf('*') + 1);
                    _SQL.Where(q => q.Message.EndsWith(request.keyword));
                }
                else
                {
                    // With no star the keyword is an exact ItemId match, not a message search.
                    _SQL.Where(q => q.ItemId == request.keyword);
                }
            }
            

            return _SQL;
        }

        public long PostActivity(ActivityLogEntry item)
        {
            // The server clock overrides any caller timestamp; Insert with selectIdentity true
            // returns the new id.
            item.Timestamp = DateTime.UtcNow;
            var id = Db.Insert(item,true);
            return id;
        }

        public void PostActivity(List<ActivityLogEntry> items)
        {
            // Stamps a batch the same way; no ids are returned.
            items.ForEach(a => a.Timestamp = DateTime.UtcNow);
            Db.InsertAll(items);
        }
    }
}
