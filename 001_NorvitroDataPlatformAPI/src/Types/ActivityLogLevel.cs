/*
 * A lookup table of level names. OrmLite runs the PostCreateTable SQL right after it creates the
 * table, so the six seed rows (ids 0 to 5) exist only when OrmLite itself creates the table.
 */
using ServiceStack.DataAnnotations;

namespace Norvitro.DataPlatform.API.Types
{
    /// <summary>
    /// The activity levels, seeded with the ActivityLevelTypes values.
    /// </summary>
    [PostCreateTable("INSERT INTO ActivityLogLevel (Id,Name) VALUES (0,'none');" +
        "INSERT INTO ActivityLogLevel (Id,Name) VALUES (1,'critical');" +
        "INSERT INTO ActivityLogLevel (Id,Name) VALUES (2,'error');" +
        "INSERT INTO ActivityLogLevel (Id,Name) VALUES (3,'warn');" +
        "INSERT INTO ActivityLogLevel (Id,Name) VALUES (4,'info');" +
        "INSERT INTO ActivityLogLevel (Id,Name) VALUES (5,'debug');")]
    public class ActivityLogLevel
    {
        /// <summary>
        /// Id is a primary key without [AutoIncrement], so the explicit ids in the seed rows are
        /// kept as written.
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
