using System;
using System.Collections.Generic;
using System.Net;
using ServiceStack;
using ServiceStack.Auth;
using ServiceStack.Data;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;

namespace Norvitro.DataPlatform.API.Types
{
    /// <summary>
    /// The app's session, also kept in its table: saved when the user signs in, so that
    /// SessionServices.Reload and LogMeIn find it after a restart.
    /// </summary>
    public class TorrozaAuthSession : AuthUserSession
    {
        public TorrozaAuthSession()
        {
            CreatedAt = DateTime.Now;
            ExpiresAt = CreatedAt.AddDays(14);
        }

        public string ss_id { get; set; }
        public string ss_pid { get; set; }
        public bool IsLogout { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime? LastLoginAt { get; set; }
        public DateTime? LogoutAt { get; set; }

        public override void OnAuthenticated(IServiceBase authService, IAuthSession session, IAuthTokens tokens, Dictionary<string, string> authInfo)
        {
            Cookie pid;
            ss_id = Id;
            ss_pid = authService.Request.Cookies.TryGetValue("ss-pid", out pid) ? pid.Value : "";
            LastLoginAt = DateTime.Now;
            IsLogout = false;
            ExpiresAt = LastLoginAt.Value.AddDays(14);
            using (var db = authService.TryResolve<IDbConnectionFactory>().OpenDbConnection())
            {
                db.CreateTableIfNotExists<TorrozaAuthSession>();
                db.Save(this);
            }
        }
    }

    /// <summary>
    /// One re-login of a user.
    /// </summary>
    public class TorrozaAuthHistory
    {
        public TorrozaAuthHistory()
        {
            Timestamp = DateTime.Now;
        }

        [AutoIncrement]
        public long Id { get; set; }
        public string UserAuthId { get; set; }
        public string UserName { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// One page visit, signed in or not.
    /// </summary>
    public class TorrozaAuthPageTrack
    {
        [AutoIncrement]
        public long Id { get; set; }
        public string SessionId { get; set; }
        public string UserName { get; set; }
        public string PathInfo { get; set; }
        public DateTime Timestamp { get; set; }

        /// <summary>A visit of the path by the session's user; a null session gives an anonymous visit.</summary>
        public static TorrozaAuthPageTrack FromSession(TorrozaAuthSession session, string pathInfo)
        {
            return new TorrozaAuthPageTrack
            {
                SessionId = session == null ? null : session.Id,
                UserName = session == null ? null : session.UserName,
                PathInfo = pathInfo,
                Timestamp = DateTime.Now,
            };
        }
    }
}
