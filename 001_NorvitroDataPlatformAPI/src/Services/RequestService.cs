/*
 * Describes the running service for clients. One route lists every registered operation grouped by
 * service, and another reports the entry assembly's name and version.
 */
using System.Collections.Generic;
using System.Linq;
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
            // One scope per service, one method per request type with its properties as parameters.
            foreach (var service in HostContext.Metadata.Operations.GroupBy(o => o.ServiceType))
            {
                var scope = new RequestScope() { name = service.Key.Name };
                foreach (var operation in service)
                {
                    // Each operation becomes a method named after its request DTO, with the
                    // response type name as its return value.
                    var method = new RequestMethod() { name = operation.RequestType.Name, returns = operation.ResponseType.Name };
                    // Parameters are the DTO's public properties, by name only; description and
                    // required are left at their defaults.
                    method.parameters.AddRange(operation.RequestType.GetProperties().Select(p => new RequestMethodParam() { name = p.Name }));
                    scope.methods.Add(method);
                }
                summary.scopes.Add(scope);
            }
            return summary;
        }


        public TorrozaExpandoString Any(GetVersionRequest request)
        {
            var result = new TorrozaExpandoString();
            // The entry assembly is the program that started the process, not necessarily this
            // service's own assembly.
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            
            result.Add("name", assembly.GetName().Name);
            result.Add("version", assembly.GetName().Version.ToString());

            return result;
        }


    }
}
