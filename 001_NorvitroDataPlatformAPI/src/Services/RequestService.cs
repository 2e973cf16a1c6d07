using System.Collections.Generic;
using ServiceStack;
using Norvitro.DataPlatform.API.Types;
using System.Reflection;

namespace Norvitro.DataPlatform.API.Services
{
    [Route("/request")]
    [Route("/requests")]
    public class GetRequestsRequest : IReturn<RequestSummary>
    {

    }
    [Route("/version")]
    [Route("/api/version")]
    public class GetVersionRequest : IReturn<TorrozaExpandoString>
    {

    }

    public class RequestService : TorrozaService
    {
        public RequestSummary Any(GetRequestsRequest request )
        {
            var summary = new RequestSummary();
            var scopes = new List<RequestScope>();

            var scope = new RequestScope() { name = "test" };
            scope.methods.Add(new RequestMethod() { name = "test method", returns = "nothing", description = "a test method description" } );
            
            summary.scopes.Add(scope);

            return summary;
        }


        public TorrozaExpandoString Any(GetVersionRequest request)
        {
            var result = new TorrozaExpandoString();
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            
            result.Add("name", assembly.GetName().Name);
            result.Add("version", assembly.GetName().Version.ToString());

            return result;
        }


    }
}
