/*
 * Contract for types carrying a readable and settable OpenSearch description.
 */
using ServiceStack.Configuration;

namespace Norvitro.DataPlatform.API.Types
{
    public interface IOpenSearch
    {
        OpenSearch openSearch { get; set; }

    }
}
