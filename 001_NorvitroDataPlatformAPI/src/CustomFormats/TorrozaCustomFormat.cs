using ServiceStack;
using ServiceStack.Logging;
using ServiceStack.Web;
using System;
using System.IO;

namespace Norvitro.DataPlatform.API.CustomFormats
{
  /// <summary>
  /// Response-only "torroza" format that writes the response as JSON and names the download after
  /// the operation.
  /// </summary>
  public class TorrozaCustomFormat
  {
    public static void Register(IAppHost appHost)
    {
      (appHost as AppHostHttpListenerBase).ContentTypes.Register("torroza", SerializeToStream, DeserializeFromStream);
      appHost.GlobalResponseFilters.Add((req, res, dto) =>
      {
        // The header is added when the content type was chosen or when an "torroza" query key is
        // present.
        if (req.ResponseContentType == "torroza" || (req.QueryString.HasKeys() && req.QueryString["torroza"] != null))
        {
          res.AddHeader("Content-Disposition", string.Format("inline;filename={0}.json", req.OperationName));
        }
      });
    }

    public static void SerializeToStream(IRequest requestContext, object response, Stream stream)
    {
      // A null response writes an empty body.
      stream.Write(System.Text.Encoding.UTF8.GetBytes(response != null ? response.ToJson() : ""));
    }

    /// <summary>
    /// This format cannot be used to read request bodies.
    /// </summary>
    public static object DeserializeFromStream(Type type, Stream stream)
    {
      throw new NotImplementedException();
    }
  }
}
