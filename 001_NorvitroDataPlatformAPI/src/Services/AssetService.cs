using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using ServiceStack.OrmLite;

namespace Norvitro.DataPlatform.API.Services
{
    public class AssetService : TorrozaService
    {
        public string GetAssetPath(string id, ASSET_TYPES assetType, bool fromDB = true)
        {
            string result = "";
            var assetRootpath = Cache.Get<string>("asset_rootpath");
            if (assetRootpath.IsNullOrEmpty())
            {
                assetRootpath=Db.SingleWhere<AssetConfig>("parameter", "rootpath").Value;
                Cache.Set<string>("asset_rootpath", assetRootpath);
            }
            result = System.IO.Path.Combine(assetRootpath, assetType.ToString(), id.ToString().Substring(0, 3), id.ToString())
                    + System.IO.Path.DirectorySeparatorChar;

            if (fromDB)
            {
                Asset asset = Db.SingleWhere<Asset>("Id", id);
                if (asset != null)
                {
                    result += asset.FileName;
                }
            }
            else
            {
                string ext = "";
                switch (assetType)
                {
                    case ASSET_TYPES.Image: ext = ".png"; break;
                    case ASSET_TYPES.Video: ext = ".mp4"; break;
                    case ASSET_TYPES.Audio: ext = ".wav"; break;
                }
                result += id.ToString() + ext;
            }
            return result;
        }
    }
}
