/*
 * Contract for services that set themselves up through a parameterless Configure call.
 */
using ServiceStack.Configuration;

namespace Norvitro.DataPlatform.API.Types
{
    public interface IConfigurableService
    {
        void Configure();
    }
}
