/*
 * Contract for a response that fills a SyndicationFeed: it edits the passed feed and supplies its
 * items and relation links.
 */
using System.Collections.Generic;
using System.ServiceModel.Syndication;

namespace Norvitro.DataPlatform.API.CustomFormats.Syndication
{
    public interface ISyndicatableResponse
    {
        void UpdateSyndicationFeed(ref SyndicationFeed feed);
        List<SyndicationItem> GetSyndicationItems();
        List<Norvitro.DataPlatform.API.Types.RelationLink> GetSyndicationLinks();
    }
}
