/*
 * Serves the browse root. The request DTO collects top-level category links for finance, sports,
 * social and tickers, each only when its SelectType allows one of that category's class names, and
 * stores them on its openSearch state. The service returns an empty list. The Atom formatter
 * therefore builds the feed from the request DTO's openSearch links, not from results.
 * BuildRelLink must run before serialization, which is why Get calls it first.
 */
using Norvitro.DataPlatform.API.Services;
using Norvitro.DataPlatform.API.Types;
using System.Collections.Generic;

using ServiceStack;

namespace Norvitro.DataPlatform.API.Browse {
  [Route("/api/browse")]
  public class BrowseApiRequest : BrowseRequest {
    public BrowseApiRequest() {
      ReturnClassName = "object";
      // With a null relation type, the formatter emits the feed's own link as an Atom link rather
      // than as a search description.
      openSearch.urlRelationType = null;
      openSearch.title = "DataPlatform";
    }

    public void BuildRelLink() {
      openSearch.relLinks = new List<OpenSearchRelationLink>();

      // The names are lowercased before they are matched against SelectType, so the mixed case
      // here does not matter.
      if (CanReturnResults(new List<string>() { "Market", "Security" })) {
        openSearch.relLinks.Add(new OpenSearchRelationLink() {
          relation = new RelationLink() { 
            title="Finance", 
            url = BuildRelationLinkURL("/api/browse/finance/markets")
          },
          down = false
        });
      }
      if (CanReturnResults(new List<string>() { "SportsArea", "FootballCompetition", "FootballSeason", "FootballRound", "FootballMatch", "FootballTeam", "FootballStatisticTeam", "FootballMatchTeamFormation", "FootballStatisticMatch", "FootballPerson", "FootballStatisticPerson" })) {
        openSearch.relLinks.Add(new OpenSearchRelationLink() {
          relation = new RelationLink() { 
            title = "Sports", 
            url = BuildRelationLinkURL("/api/browse/sports")
          },
          down=false
        });
      }
      if (CanReturnResults(new List<string>() { "SocialPost", "SocialGroup" })) {
        openSearch.relLinks.Add(new OpenSearchRelationLink() {
          relation = new RelationLink() { 
            title="Social", 
            url = BuildRelationLinkURL("/api/browse/social")
          },
          down = false
        });
      }
      if (CanReturnResults("Ticker")) {
        openSearch.relLinks.Add(new OpenSearchRelationLink() { relation = new RelationLink() { title = "Tickers", url = BuildRelationLinkURL("/api/browse/tickers") }, down = false });
      }
      // Runs after every permitted link has been added, and hands the complete list to openSearch.
      openSearch.BuildSyndicationItem(openSearch.relLinks, false);
    }
  }

  class BrowseService : TorrozaService {
    public List<object> Get(BrowseApiRequest request) {
      request.BuildRelLink();
      return new List<object>();
    }
  }

}
