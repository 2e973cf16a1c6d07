// Stand-in for ServiceStack.Razor's ViewPage (not served on NuGet here). A Razor renderer is not
// rebuilt: ViewPage is a plain base class with the members its subclasses use, bound to a request.
using System.Data;
using ServiceStack.Caching;
using ServiceStack.Data;
using ServiceStack.Web;

namespace ServiceStack.Razor
{
    public abstract class ViewPage
    {
        IDbConnection db;

        public IRequest Request { get; set; }
        public IResponse Response { get; set; }

        public IDbConnection Db
        {
            get { return db ?? (db = HostContext.Resolve<IDbConnectionFactory>().OpenDbConnection()); }
        }

        public ICacheClient Cache
        {
            get { return ServiceStackHost.Instance.GetCacheClient(); }
        }

        public T SessionAs<T>()
        {
            return (T)SessionFeature.GetOrCreateSession(Request, Response);
        }

        public T ResolveService<T>() where T : Service, new()
        {
            var service = new T { Request = Request, Response = Response };
            HostContext.Container.AutoWire(service);
            return service;
        }

        /// <summary>Redirects to the URL (or "/") and stops the page when the session is not signed in.</summary>
        public void RedirectIfNotAuthenticated(string redirectUrl = null)
        {
            if (SessionFeature.GetOrCreateSession(Request, Response).IsAuthenticated)
                return;
            Response.Redirect(redirectUrl ?? "/");
            throw new StopExecutionException();
        }
    }
}
