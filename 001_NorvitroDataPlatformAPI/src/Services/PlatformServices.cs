/*
 * Serves read-only lists of platform components, modules and scopes through three GET routes, each
 * list sorted by DisplayName. Only the scope list can be narrowed, by an optional module id.
 */
using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using ServiceStack.OrmLite;
using System.Collections.Generic;
using System.Linq;

namespace Norvitro.DataPlatform.API.Services
{
    #region DTOs
    /// <summary>
    /// Carries no fields; the route alone selects the full component list.
    /// </summary>
    [Route("/api/platform/components")]
    public class AllPlatformComponent : IReturn<List<PlatformComponent>>
    {
    }
    [Route("/api/platform/modules")]
    public class AllPlatformModules : IReturn<List<PlatformModule>>
    {
    }
    [Route("/api/platform/scopes")]
    public class AllPlatformScopes : IReturn<List<PlatformScope>>
    {
        /// <summary>
        /// When null, every scope is returned; when set, only scopes with that ModuleId are
        /// returned.
        /// </summary>
        public int? ModuleId { get; set; }
    }
    #endregion

    /// <summary>
    /// Platform components, modules and scopes.
    /// </summary>
    public class PlatformServices : TorrozaService
    {
        /// <summary>
        /// Returns all platform components.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        public IList<PlatformComponent> Get(AllPlatformComponent request)
        {
            // Built from the global dialect provider rather than from the connection, then run
            // against Db.
            var q = OrmLiteConfig.DialectProvider.SqlExpression<PlatformComponent>();
            q.OrderBy(x => x.DisplayName);

            return Db.Select<PlatformComponent>(q);
        }

        /// <summary>
        /// Returns all platform modules.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        public IList<PlatformModule> Get(AllPlatformModules request)
        {
            var q = OrmLiteConfig.DialectProvider.SqlExpression<PlatformModule>();
            q.OrderBy(x => x.DisplayName);
            return Db.Select<PlatformModule>(q);
        }

        /// <summary>
        /// Returns all platform scopes, possible for the ModuleId filter.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        public IList<PlatformScope> Get(AllPlatformScopes request)
        {
            var q = OrmLiteConfig.DialectProvider.SqlExpression<PlatformScope>();

            if (request.ModuleId.HasValue)
            {
                // The filter is an exact equality, so a module with no scopes yields an empty
                // list.
                q.Where(x => x.ModuleId == request.ModuleId.Value);
            }

            // Sorting applies after filtering in both cases.
            q.OrderBy(x => x.DisplayName);
            return Db.Select<PlatformScope>(q);
        }
    }
}
