using ServiceStack.DataAnnotations;

namespace Norvitro.DataPlatform.API.Types
{
    /// <summary>
    /// A stored asset: its file lies under the asset root, in the folder of its type and id.
    /// </summary>
    public class Asset
    {
        [PrimaryKey]
        public string Id { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>
    /// A setting of the assets, e.g. the parameter "rootpath".
    /// </summary>
    public class AssetConfig
    {
        [PrimaryKey]
        public string parameter { get; set; }
        public string Value { get; set; }
    }
}
