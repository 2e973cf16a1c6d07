/*
 * The identifier, title, summary and author strings an object exposes for syndication.
 */
using System.ServiceModel.Syndication;

namespace Norvitro.DataPlatform.API.CustomFormats.Syndication
{
  public interface ITorrozaSyndicatable
  {
    string SyndicationID { get; }
    string SyndicationTitle { get; }
    string SyndicationSummary { get; }
    string SyndicationAuthor { get; }
  }
}
