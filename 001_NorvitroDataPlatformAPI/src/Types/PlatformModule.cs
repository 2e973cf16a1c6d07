/*
 * Maps the PLATFORM_MODULE table for OrmLite. Creating the table runs the PostCreateTable SQL,
 * which seeds eight modules with Ids 0 to 7, each with translation id 0.
 */
using ServiceStack.DataAnnotations;

namespace Norvitro.DataPlatform.API.Types
{
    [PostCreateTable("INSERT INTO PLATFORM_MODULE (Id,Name,DisplayName, DisplayNameTranslationId) VALUES (0,'global', 'Global', 0);" +
        "INSERT INTO PLATFORM_MODULE (Id,Name,DisplayName, DisplayNameTranslationId) VALUES (1,'finance', 'Finance', 0);" +
        "INSERT INTO PLATFORM_MODULE (Id,Name,DisplayName, DisplayNameTranslationId) VALUES (2,'weather', 'Weather', 0);" +
        "INSERT INTO PLATFORM_MODULE (Id,Name,DisplayName, DisplayNameTranslationId) VALUES (3,'sports', 'Sports', 0);" +
        "INSERT INTO PLATFORM_MODULE (Id,Name,DisplayName, DisplayNameTranslationId) VALUES (4,'social', 'Social', 0);" +
        "INSERT INTO PLATFORM_MODULE (Id,Name,DisplayName, DisplayNameTranslationId) VALUES (5,'elections', 'Elections', 0);" +
        "INSERT INTO PLATFORM_MODULE (Id,Name,DisplayName, DisplayNameTranslationId) VALUES (6,'customdata', 'Custom Data', 0);" +
        "INSERT INTO PLATFORM_MODULE (Id,Name,DisplayName, DisplayNameTranslationId) VALUES (7,'admin', 'Admin', 0);")]
    [Alias("PLATFORM_MODULE")]
    public class PlatformModule
    {
        /// <summary>
        /// Id is supplied, not generated. Id 0 is a real seeded row ("global"), so an unset int Id
        /// of 0 matches that module rather than no module.
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public int DisplayNameTranslationId { get; set; }
    }
}
