// Stand-in for ServiceStack's sessions and auth feature (not served on NuGet here), a sign-in
// service that is not rebuilt: credentials sign-in at /auth/credentials against the users the host
// registers in an InMemoryAuthRepository, with their roles and permissions. Sessions live in the
// cache client under the request's ss-id cookie.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using ServiceStack.Auth;
using ServiceStack.Text;
using ServiceStack.Web;

namespace ServiceStack.Auth
{
    public interface IAuthSession
    {
        string Id { get; set; }
        string UserAuthId { get; set; }
        string UserAuthName { get; set; }
        string UserName { get; set; }
        string DisplayName { get; set; }
        bool IsAuthenticated { get; set; }
        DateTime CreatedAt { get; set; }
        List<string> Roles { get; set; }
        List<string> Permissions { get; set; }
        bool HasRole(string role);
        bool HasPermission(string permission);
        void OnAuthenticated(IServiceBase authService, IAuthSession session, IAuthTokens tokens, Dictionary<string, string> authInfo);
    }

    /// <summary>Tokens of an outside sign-in provider; the credentials stand-in has none.</summary>
    public interface IAuthTokens { }

    public class UserAuth
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public List<string> Roles { get; set; } = new List<string>();
        public List<string> Permissions { get; set; } = new List<string>();
    }

    public interface IAuthRepository
    {
        UserAuth CreateUserAuth(UserAuth newUser, string password);
        /// <summary>The user when the password is right, else null.</summary>
        UserAuth TryAuthenticate(string userName, string password);
    }

    /// <summary>The host's users, kept in memory.</summary>
    public class InMemoryAuthRepository : IAuthRepository
    {
        readonly ConcurrentDictionary<string, Tuple<UserAuth, string>> users = new ConcurrentDictionary<string, Tuple<UserAuth, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A user name already held is replaced here. ServiceStack's InMemoryAuthRepository throws
        /// ArgumentException for a user name that already exists.
        /// </summary>
        public UserAuth CreateUserAuth(UserAuth newUser, string password)
        {
            newUser.Id = users.Count + 1;
            users[newUser.UserName] = Tuple.Create(newUser, password);
            return newUser;
        }

        public UserAuth TryAuthenticate(string userName, string password)
        {
            Tuple<UserAuth, string> user;
            return userName != null && users.TryGetValue(userName, out user) && user.Item2 == password ? user.Item1 : null;
        }
    }

    public interface IAuthProvider { }

    /// <summary>Sign-in with a user name and password checked against the IAuthRepository.</summary>
    public class CredentialsAuthProvider : IAuthProvider { }

    public class AuthenticateResponse
    {
        public string SessionId { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
    }

}

namespace ServiceStack
{
    public class AuthUserSession : IAuthSession
    {
        public AuthUserSession()
        {
            CreatedAt = DateTime.UtcNow;
            Roles = new List<string>();
            Permissions = new List<string>();
        }

        public string Id { get; set; }
        public string UserAuthId { get; set; }
        public string UserAuthName { get; set; }
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public bool IsAuthenticated { get; set; }
        public DateTime CreatedAt { get; set; }
        public List<string> Roles { get; set; }
        public List<string> Permissions { get; set; }

        public virtual bool HasRole(string role)
        {
            return Roles != null && Roles.Contains(role);
        }

        public virtual bool HasPermission(string permission)
        {
            return Permissions != null && Permissions.Contains(permission);
        }

        /// <summary>Called once the user signed in, before the session is kept.</summary>
        public virtual void OnAuthenticated(IServiceBase authService, IAuthSession session, IAuthTokens tokens, Dictionary<string, string> authInfo) { }
    }

    /// <summary>Adds /auth/credentials (UserName, Password) and the session type the host uses.</summary>
    public class AuthFeature : IPlugin
    {
        readonly Func<IAuthSession> sessionFactory;

        /// <summary>
        /// authProviders is ignored here, and only /auth/credentials is served whatever providers
        /// are passed. ServiceStack serves /auth/{provider} for each provider given.
        /// </summary>
        public AuthFeature(Func<IAuthSession> sessionFactory, IAuthProvider[] authProviders)
        {
            this.sessionFactory = sessionFactory;
        }

        public void Register(IAppHost appHost)
        {
            SessionFeature.SessionFactory = sessionFactory;
            appHost.RegisterHandler("/auth/credentials", (req, res) => Authenticate(appHost, req, res));
        }

        static object Authenticate(IAppHost appHost, IRequest req, IResponse res)
        {
            var values = req.ContentType != null && req.ContentType.StartsWith("application/json")
                ? JsonSerializer.DeserializeFromString<Dictionary<string, string>>(new StreamReader(req.InputStream).ReadToEnd())
                : req.FormData.AllKeys.Concat(req.QueryString.AllKeys).Where(k => k != null).Distinct().ToDictionary(k => k, k => req.FormData[k] ?? req.QueryString[k]);
            var byName = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
            string userName, password;
            byName.TryGetValue("UserName", out userName);
            byName.TryGetValue("Password", out password);
            var repo = appHost.Container.TryResolve<IAuthRepository>();
            var user = repo == null ? null : repo.TryAuthenticate(userName, password);
            if (user == null)
                throw new HttpError(401, "Invalid UserName or Password");
            var session = SessionFeature.GetOrCreateSession(req, res);
            session.IsAuthenticated = true;
            session.UserAuthId = user.Id.ToString();
            session.UserName = session.UserAuthName = user.UserName;
            session.DisplayName = user.DisplayName;
            session.Roles = user.Roles.ToList();
            session.Permissions = user.Permissions.ToList();
            session.OnAuthenticated(new AuthenticateService { Request = req, Response = res }, session, null, byName);
            SessionFeature.Save(session);
            return new AuthenticateResponse { SessionId = session.Id, UserId = session.UserAuthId, UserName = session.UserName };
        }

        class AuthenticateService : Service { }
    }
    /// <summary>Sessions by their ss-id cookie (ss-pid is the permanent id), kept in the cache client.</summary>
    public static class SessionFeature
    {
        public const string SessionId = "ss-id";
        public const string PermanentSessionId = "ss-pid";
        const string RequestItem = "__session";

        internal static Func<IAuthSession> SessionFactory = () => new AuthUserSession();

        static string Key(string id)
        {
            return "urn:iauthsession:" + id;
        }

        static string CookieOrNew(IRequest req, IResponse res, string name, bool permanent)
        {
            Cookie cookie;
            if (req.Cookies.TryGetValue(name, out cookie) && !string.IsNullOrEmpty(cookie.Value))
                return cookie.Value;
            string id = Guid.NewGuid().ToString("N");
            req.Cookies[name] = new Cookie(name, id, "/");
            if (res != null)
                res.SetCookie(new Cookie(name, id, "/") { Expires = permanent ? DateTime.UtcNow.AddYears(20) : DateTime.MinValue });
            return id;
        }

        public static IAuthSession GetOrCreateSession(IRequest req, IResponse res)
        {
            object item;
            if (req.Items.TryGetValue(RequestItem, out item))
                return (IAuthSession)item;
            string id = CookieOrNew(req, res, SessionId, false);
            CookieOrNew(req, res, PermanentSessionId, true);
            var session = ServiceStackHost.Instance.GetCacheClient().Get<IAuthSession>(Key(id));
            if (session == null)
            {
                session = SessionFactory();
                session.Id = id;
            }
            req.Items[RequestItem] = session;
            return session;
        }

        /// <summary>Keeps the session; it is also the session of the request it is saved in.</summary>
        public static void Save(IAuthSession session, IRequest req = null)
        {
            // The session is cached here with no expiry, while ServiceStack saves sessions with an
            // expiry.
            ServiceStackHost.Instance.GetCacheClient().Set(Key(session.Id), session);
            if (req != null)
                req.Items[RequestItem] = session;
        }
    }
}
