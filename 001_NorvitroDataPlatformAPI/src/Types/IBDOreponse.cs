/*
 * Response contract exposing BDOmeta metadata alongside an untyped payload object.
 */
namespace Norvitro.DataPlatform.API.Types
{
    public interface IBDOreponse
    {
        BDOmeta metadata {get;set;}
        object GetPayload();
        

    }
}
