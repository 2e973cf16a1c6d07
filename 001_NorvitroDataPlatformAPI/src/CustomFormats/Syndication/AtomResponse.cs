/*
 * Response wrapper holding ITorrozaSyndicatable items and a ResponseStatus. The constructor
 * creates both, so neither starts out null.
 */
using Norvitro.DataPlatform.API.CustomFormats.Syndication;
using System.Collections.Generic;
using System.ServiceModel.Syndication;

using ServiceStack;

namespace Norvitro.DataPlatform.API.CustomFormats.Syndication {
  public class AtomResponse : IHasResponseStatus {
    public AtomResponse() {
      ResponseStatus = new ResponseStatus();
      Items = new List<ITorrozaSyndicatable>();
    }
   
    public List<ITorrozaSyndicatable> Items {
      get;
      set;
    }

    public ResponseStatus ResponseStatus {
      get;
      set;
    }
  }
}
