/*
 * Contract for objects that report an id, title, summary and thumbnail URL as strings.
 */
using System.ServiceModel.Syndication;

namespace Norvitro.DataPlatform.API.Types
{
    public interface ISyndicatableObject
    {
        string GetId();
        string GetTitle();
        string GetSummary();
        string GetThumbnailURL();
    }
}
