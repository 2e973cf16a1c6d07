/*
 * Contract for services exposing a parameterless InitService initialization hook.
 */
namespace Norvitro.DataPlatform.API.Types
{
    public interface IServiceHasInit
    {
        void InitService();
    }

}
