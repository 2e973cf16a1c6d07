/*
 * Holds the tree that RequestService returns: a summary made of scopes, each scope made of
 * methods, and each method made of parameters.
 */
using System.Collections.Generic;
using ServiceStack.DataAnnotations;
using ServiceStack;

namespace Norvitro.DataPlatform.API.Services
{

    public class RequestSummary
    {
        public List<RequestScope> scopes { get; set; }

        public RequestSummary()
        {
            // Every constructor creates its list, so callers can Add to it at once without a null
            // check.
            scopes = new List<RequestScope>();
        }

    }
    public class RequestScope
    {
        public string name { get; set; }

        public List<RequestMethod> methods { get; set; }

        public RequestScope()
        {
            methods = new List<RequestMethod>();
        }
    }
    public class RequestMethod
    {
        public string name { get; set; }
        /// <summary>
        /// 'return' is a C# keyword, so the property is declared as returns and carries this alias.
        /// </summary>
        [Alias("return")]
        public string returns { get; set; }
        public string description { get; set; }

        public List<RequestMethodParam> parameters { get; set; }

        public RequestMethod()
        {
            parameters = new List<RequestMethodParam>();
        }
    }
    public class RequestMethodParam
    {
        public string name { get; set; }
        public string description { get; set; }
        public bool required { get; set; }
    }

}
