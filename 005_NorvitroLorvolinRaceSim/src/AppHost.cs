/*
 * Hosts the ServiceStack HTTP listener for the simulator. The constructor hands over this assembly
 * so its services are found, and Configure sets global JSON output to camelCase names, ISO 8601
 * dates and emitted nulls, with debug mode off.
 */
using System.Reflection;
using Funq;
using ServiceStack;
using ServiceStack.Configuration;
using ServiceStack.Text;

namespace Norvitro.Lorvolin.RaceSim
{
    public class AppHost : AppHostHttpListenerBase
    {
        public AppHost() : base("Norvitro Race Simulator", typeof(AppHost).Assembly) { }

        public override void Configure(Container container)
        {
            var appSettings = new AppSettings();

            JsConfig.IncludeNullValues = true;
            JsConfig.EmitCamelCaseNames = true;
            JsConfig.DateHandler = DateHandler.ISO8601;
            JsConfig.TryToParsePrimitiveTypeValues = true;

            var config = new HostConfig
            {
                DebugMode = false,                
            };
            SetConfig(config);

        }

    }
}
