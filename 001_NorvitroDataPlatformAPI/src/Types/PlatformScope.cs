/*
 * Maps the PLATFORM_SCOPE table, where each scope belongs to a module through ModuleId. Creating
 * the table seeds seven scopes: Ids 1 to 4 and 7 under module 1, and Ids 5 and 6 under module 2.
 * The Module reference lets OrmLite attach the matching PlatformModule row when loading with
 * references.
 */
using ServiceStack.DataAnnotations;

namespace Norvitro.DataPlatform.API.Types
{
    [PostCreateTable("INSERT INTO PLATFORM_SCOPE (Id,ModuleId,Name,DisplayName,DisplayNameTranslationId) VALUES (1,1,'securities', 'Securities', 0);" +
        "INSERT INTO PLATFORM_SCOPE (Id,ModuleId,Name,DisplayName,DisplayNameTranslationId) VALUES (2,1,'markets', 'Markets', 0);" +
        "INSERT INTO PLATFORM_SCOPE (Id,ModuleId,Name,DisplayName,DisplayNameTranslationId) VALUES (3,1,'currencies', 'Currencies', 0);" +
        "INSERT INTO PLATFORM_SCOPE (Id,ModuleId,Name,DisplayName,DisplayNameTranslationId) VALUES (4,1,'groups', 'Groups', 0);" +
        "INSERT INTO PLATFORM_SCOPE (Id,ModuleId,Name,DisplayName,DisplayNameTranslationId) VALUES (5,2,'forecasts', 'Forecasts', 0);" +
        "INSERT INTO PLATFORM_SCOPE (Id,ModuleId,Name,DisplayName,DisplayNameTranslationId) VALUES (6,2,'observations', 'Observations', 0);" +
        "INSERT INTO PLATFORM_SCOPE (Id,ModuleId,Name,DisplayName,DisplayNameTranslationId) VALUES (7,1,'finance_general', 'General', 0);")]
    [Alias("PLATFORM_SCOPE")]
    public class PlatformScope
    {
        [PrimaryKey]
        public int Id { get; set; }
        public int ModuleId { get; set; }
        /// <summary>
        /// StringLength sets the column size OrmLite uses when it creates the table: 50 for the
        /// name columns here.
        /// </summary>
        [StringLength(50)]
        public string Name { get; set; }
        [StringLength(50)]
        public string DisplayName { get; set; }
        public int DisplayNameTranslationId { get; set; }

        /// <summary>
        /// Both URL columns are created with a length of 500.
        /// </summary>
        [StringLength(500)]
        public string DataUrl { get; set; }
        [StringLength(500)]
        public string BrowseUrl { get; set; }

        /// <summary>
        /// Not a column; OrmLite fills it from ModuleId only when loading with references, such as
        /// LoadSelect, and leaves it null after a plain Select.
        /// </summary>
        [Reference]
        public PlatformModule Module { get; set; }
    }
}
