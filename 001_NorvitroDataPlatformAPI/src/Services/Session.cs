using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using ServiceStack.Auth;
using ServiceStack.Text;
using ServiceStack.OrmLite;

namespace Norvitro.DataPlatform.API.Services
{
    /// <summary>
    /// ServiceStack Session and Auth Helper
    /// </summary>
    [Route("/api/auth/reload")]
    public class ReloadSessionsRequest
    {

    }

    [Route("/api/logout")]
    public class LogoutRequest
    {
    }


    public class SessionServices : TorrozaService
    {
        public void Get(ReloadSessionsRequest request)
        {
            Reload();
            return;
        }


        // load the active sessions in the event of a server restart
        public List<TorrozaAuthSession> Reload()
        {
            #if DEBUG
            Debug.WriteLine("SessionServices.Reload()");
            #endif

            Db.CreateTableIfNotExists<TorrozaAuthSession>();


            var q = OrmLiteConfig.DialectProvider.SqlExpression<TorrozaAuthSession>();
            q.Where(a => a.IsLogout == false);
            q.Where(a => a.ExpiresAt > DateTime.Now);


            var sessions = Db.Select(q);

            // mark the sessions authenticated and store them in the session cache
            sessions.ForEach(s =>
            {

                s.IsAuthenticated = true;
                this.SaveSession(s);
          
            });
            #if DEBUG
            Debug.WriteLine("SessionServices.Reload() #sessions = " + sessions.Count());
            #endif

            return sessions;

        }//eof reload


        public TorrozaAuthSession LogMeIn(String sessionKey, string replaceID = "")
        {
            Db.CreateTableIfNotExists<TorrozaAuthSession>();
            Db.CreateTableIfNotExists<TorrozaAuthHistory>();

            var q = OrmLiteConfig.DialectProvider.SqlExpression<TorrozaAuthSession>();
            q.Where(a => a.Id == sessionKey || a.ss_pid == sessionKey);
            q.Where(a => a.IsLogout == false);
            q.OrderByDescending(a => a.CreatedAt);

            var cached = Db.Select(q);


            if (cached != null && cached.Count > 0)
            {

                    var lastcreated = cached.First();
                    if (lastcreated.ExpiresAt < DateTime.Now)
                    {
                        Debug.WriteLine("LogMeIn -- Expired Session");
                    return null; // a logout is usually the preceding action, not a login
                    }
                               
                    
                    var sesh = lastcreated;
                    if (sesh.IsLogout == false )
                    {

                    // IF WE'RE HERE A EXISTING SESSION WAS FOUND THAT HAS NOT BEEN LOGGED OUT
                    // FOR EXAMPLE THE USER JUST CRASHED OR LOST LAN CONNNECTION OR WHATEVER


                    sesh.IsAuthenticated = true;
                    sesh.LastLoginAt = DateTime.Now;
                    
                        if (replaceID != "")
                        {
                            sesh.Id = replaceID;

                            sesh.ss_id = replaceID;
                        }

                    this.SaveSession(sesh);

                    // Save to userauth db
                    Db.Save(sesh);

                    // Save to userauthhistory db
                        TorrozaAuthHistory h = new TorrozaAuthHistory
                            {
                                UserAuthId = sesh.UserAuthId,
                                UserName = sesh.UserName
                            };

                    Db.Insert(h);

                    return sesh;
                    }

            }//eol

            return null;

        }//eof loginme


        public object Any(LogoutRequest r)
        {
            // find the session and fix it
            TorrozaAuthSession session = (TorrozaAuthSession)this.GetSession(false);
            if (session != null)
            {


                session.IsAuthenticated = false;
                session.IsLogout = true;
                session.LogoutAt = DateTime.Now;
                session.ExpiresAt = DateTime.Now; // immediately expires..copout case

                if (Request.Cookies.ContainsKey("ss-pid"))
                {
                    Response.DeleteCookie("ss-pid");
                }

                var pid = session.ss_pid;
                session.ss_pid = "";
                this.SaveSession(session);
                Db.Save(session);

                #if DEBUG
                Debug.WriteLine("SessionServices.Logout(" + session.UserName + ") CHECKING DB");
                #endif


                // get a list of sessions
                var q = OrmLiteConfig.DialectProvider.SqlExpression<TorrozaAuthSession>();
                q.Where(a => a.Id == session.Id || (a.ss_pid == pid && a.UserAuthName != ""));
                q.OrderByDescending(a => a.CreatedAt);

                var sessions = Db.Select(q);

                // if we found sessions update them to deauthorative
                if (sessions != null && sessions.Count > 0)
                {

                    foreach (TorrozaAuthSession s in sessions)
                    {

                        s.IsLogout = true;
                        s.IsAuthenticated = false;
                        s.LogoutAt = DateTime.Now;
                        bool result = Db.Save(s);
                        if (result == false)
                        {
                            ServiceStack.Logging.LogManager.LogFactory.GetLogger(GetType()).Error("Logout {0} didn't save session to db".Fmt(s.UserName));
                        }

                    }//foreach

                }//

            }//

            return this.Redirect("/");

        }//eof logout


    }//eof class
}//eof namespace
