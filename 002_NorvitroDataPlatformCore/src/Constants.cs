/*
 * Shared compile-time constants for parallelism, the default connection string name and initial
 * start delays.
 */
namespace Norvitro.DataPlatform.Core
{
    public class Constants
    {
        public const int MAX_DEGREE_OF_PARALLELISM = 32;

        public const string DEFAULT_CONNECTION_STRING = "babelfish_main_db";

        public const int DEFAULT_INITIAL_NO_DELAY = 0;
        public const int DEFAULT_INITIAL_DELAY = 7;
        public const int DEFAULT_LATE_INITIAL_DELAY = 37;
    }
}
