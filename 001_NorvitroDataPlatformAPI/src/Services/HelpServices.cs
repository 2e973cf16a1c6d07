/*
 * Stores and searches help entries. Get passes the keyword to SelectList, which turns asterisk
 * wildcards into a filtered, ordered OrmLite query. Post saves or deletes entries, and only the
 * save creates the table when it is missing.
 */
using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using ServiceStack.OrmLite;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Norvitro.DataPlatform.API.Services
{
    #region HelpEntryRequest
    /// <summary>
    /// HelpEntryRequest DTO
    /// </summary>
    /// <example>
    /// http://localhost/norvitro.dataplatform.api/api/help
    /// http://localhost/norvitro.dataplatform.api/api/help/{keyword}
    /// http://localhost/norvitro.dataplatform.api/api/help?keyword={keyword}
    /// </example>
    [Route("/api/help")]
    [Route("/api/help/{Keyword}")]
    public class HelpEntryRequest
    {
        /// <summary>
        /// Gets or sets the keyword.
        /// </summary>
        public string Keyword { get; set; }
    }
    /// <summary>
    /// Save HelpEntryRequest DTO
    /// </summary>
    /// <example>
    /// http://localhost/norvitro.dataplatform.api/api/help/save
    /// </example>
    [Route("/api/help/save")]
    public class SaveHelpEntryRequest : IReturn<HelpEntry>
    {
        /// <summary>
        /// Saved, then returned as the response object.
        /// </summary>
        public HelpEntry HelpEntry { get; set; }
    }
    /// <summary>
    /// DeleteHelpEntryRequest DTO
    /// </summary>
    /// <example>
    /// http://localhost/norvitro.dataplatform.api/api/help/delete
    /// </example>
    [Route("/api/help/delete")]
    public class DeleteHelpEntryRequest
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        public int Id { get; set; }
    }
    #endregion

    /// <summary>
    /// Help entries interactions
    /// </summary>
    public class HelpService : TorrozaService
    {
        /// <summary>
        /// Gets the help entries.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        public List<HelpEntry> Get(HelpEntryRequest request)
        {
            // A null, empty or '*' keyword returns every entry.
            return SelectList(request.Keyword);
        }

        /// <summary>
        /// Saves the help entry.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        public HelpEntry Post(SaveHelpEntryRequest request)
        {
            // The table is created on the first save, so reads before that may fail, and
            // SelectList turns such failures into an empty list.
            Db.CreateTableIfNotExists<HelpEntry>();
            Db.Save<HelpEntry>(request.HelpEntry);
            return request.HelpEntry;
        }

        /// <summary>
        /// Deletes the help entry.
        /// </summary>
        /// <param name="request">The request.</param>
        public void Post(DeleteHelpEntryRequest request)
        {
            Db.DeleteById<HelpEntry>(request.Id);
        }

        /// <summary>
        /// Return all help entries.
        /// </summary>
        /// <returns></returns>
        public List<HelpEntry> SelectList(string keyword)
        {
            var q = OrmLiteConfig.DialectProvider.SqlExpression<HelpEntry>();

            // Neither empty nor a lone '*': the number of asterisks and their position choose the
            // match mode below.
            if (keyword.HasValue() && keyword != "*")
            {
                int nb = keyword.Count(x => x == '*');

                if (nb == 2)
                {
                    // Keeps the text between the first and last asterisk: '*pump*' gives 'pump',
                    // and 'a*b*' gives 'b'.
                    keyword = keyword.Substring(keyword.IndexOf('*') + 1, keyword.LastIndexOf('*') - keyword.IndexOf('*') - 1);

                    q.Where(x => x.Text.Contains(keyword) || x.ItemId.Contains(keyword) || x.ItemTitle.Contains(keyword) || x.QuestionText.Contains(keyword) );

                } else if (keyword.EndsWith("*"))
                {
                    // Cuts at the first asterisk, so 'pump*' gives 'pump'; Text, ItemId and
                    // QuestionText must start with it, while ItemTitle need only contain it.
                    keyword = keyword.Substring(0, keyword.IndexOf('*'));

                    q.Where(x => x.Text.StartsWith(keyword) || x.ItemId.StartsWith(keyword) || x.ItemTitle.Contains(keyword) || x.QuestionText.StartsWith(keyword) );

                } else if (keyword.StartsWith("*"))
                {
                    // Drops everything up to the first asterisk: '*pump' gives 'pump', which is
                    // matched only against the end of ItemId.
                    keyword = keyword.Substring(keyword.IndexOf('*') + 1);

                    q.Where(x => x.ItemId.EndsWith(keyword));
                    
                } else
                {
                    // No asterisk, or a single one inside the keyword, means an exact ItemId
                    // match, so 'pu*mp' is compared as written.
                    q.Where(x => x.ItemId == keyword);
                }

            }


            // Highest DisplayOrder comes first, with ties broken by highest Id.
            q.OrderByFieldsDescending("DisplayOrder", "Id");

            try
            {
                return Db.Select<HelpEntry>(q);
            }
            catch (SqlException)
            {
                // Any SQL Server error yields an empty list instead of a failed request.
                return new List<HelpEntry>();
            }
        }

        /// <summary>
        /// Selects the specified identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public HelpEntry Select(long id)
        {
            return Db.SingleById<HelpEntry>(id);
        }

    }
}
