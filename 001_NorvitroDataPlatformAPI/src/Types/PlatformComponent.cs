/*
 * Maps the PLATFORM_COMPONENT table for OrmLite. When OrmLite creates the table it runs the
 * PostCreateTable SQL, which seeds six rows with Ids 1 to 6 and translation id 0.
 */
using ServiceStack.DataAnnotations;

namespace Norvitro.DataPlatform.API.Types
{
    [PostCreateTable("INSERT INTO PLATFORM_COMPONENT (Id,Name,DisplayName, DisplayNameTranslationId) VALUES (1,'api', 'API', 0);" +
        "INSERT INTO PLATFORM_COMPONENT (Id,Name,DisplayName, DisplayNameTranslationId) VALUES (2,'ingest', 'Ingest', 0);" +
        "INSERT INTO PLATFORM_COMPONENT (Id,Name,DisplayName, DisplayNameTranslationId) VALUES (3,'publisher', 'Publisher', 0);" +
        "INSERT INTO PLATFORM_COMPONENT (Id,Name,DisplayName, DisplayNameTranslationId) VALUES (4,'webapp', 'WebApp', 0);" +
        "INSERT INTO PLATFORM_COMPONENT (Id,Name,DisplayName, DisplayNameTranslationId) VALUES (5,'minions', 'Minions', 0);" +
        "INSERT INTO PLATFORM_COMPONENT (Id,Name,DisplayName, DisplayNameTranslationId) VALUES (6,'storedproc', 'Stored Procedures', 0);")]
    [Alias("PLATFORM_COMPONENT")]
    public class PlatformComponent
    {
        /// <summary>
        /// Not auto-incremented: new rows must supply their own Id, and Ids 1 to 6 are already
        /// taken by the seed rows.
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public int DisplayNameTranslationId { get; set; }
    }
}
