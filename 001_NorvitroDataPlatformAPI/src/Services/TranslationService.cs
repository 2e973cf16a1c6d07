using System.Linq;
using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using ServiceStack.OrmLite;

namespace Norvitro.DataPlatform.API.Services
{
    [Route("/api/translations/{code}/{lang}")]
    public class TranslationRequest
    {
        public string code { get; set; }
        public string lang { get; set; }
    }

    /// <summary>
    /// The translation of a recall code for a language, as plain text (empty when there is none).
    /// </summary>
    public class TranslationService : TorrozaService
    {
        public HttpResult Get(TranslationRequest request)
        {
            var translation = Db.Select<Translation>(x => x.RecallCode == request.code).FirstOrDefault();
            return new HttpResult(translation == null ? "" : translation.GetValue(request.lang), "text/plain");
        }
    }
}
