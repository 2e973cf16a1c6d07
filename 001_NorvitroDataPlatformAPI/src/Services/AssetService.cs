/*
 * Works out where an asset's file lives and provides path and outbound-URL checks for asset
 * handling. Paths are built under a root folder read from the AssetConfig table and then served
 * from the cache, so a changed row is not seen while the cache entry holds a value. IsInsideFolder
 * and MayFetch are checks for derived classes, and MayFetch runs IsPublic on every address the
 * host resolves to.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
            var assetRootpath = GetAssetRootPath();
            // The layout is root/type/first three characters of id/id/; for example id "abc123" as
            // Image gives root/Image/abc/abc123/. Ids shorter than three characters throw here.
            result = System.IO.Path.Combine(assetRootpath, assetType.ToString(), id.ToString().Substring(0, 3), id.ToString())
                    + System.IO.Path.DirectorySeparatorChar;

            // The stored file name is appended; if no asset row exists, the path ends at the
            // folder separator.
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
                // The file is named after the id plus a fixed extension per type, so the example
                // becomes abc123.png; other types get no extension.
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

        /// <summary>The asset root folder: the AssetConfig "rootpath" row, kept in the cache.</summary>
        protected string GetAssetRootPath()
        {
            var assetRootpath = Cache.Get<string>("asset_rootpath");
            // An empty cached value counts as missing, so the table is read again.
            if (assetRootpath.IsNullOrEmpty())
            {
                assetRootpath=Db.SingleWhere<AssetConfig>("parameter", "rootpath").Value;
                Cache.Set<string>("asset_rootpath", assetRootpath);
            }
            return assetRootpath;
        }

        protected static bool IsInsideFolder(string basePath, string fullPath)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            // The trailing separator stops a sibling folder such as assets2 from passing as inside
            // assets. fullPath is compared as given and case-insensitively, so the caller must
            // resolve it first.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether a URL a client names may be fetched: http or https, to a host whose addresses
        /// are all public, or to one the host lists in the cache key "media:allowedhosts"
        /// (comma-separated).
        /// </summary>
        protected bool MayFetch(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return false;
            // An unset key splits to a single empty entry, which never equals the host of an
            // absolute http URL, so only hosts in the list skip the address check.
            if ((Cache.Get<string>("media:allowedhosts") ?? "").Split(',').Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
                return true;
            try
            {
                // Every resolved address must pass, and a failed lookup refuses the URL.
                return Dns.GetHostAddresses(uri.DnsSafeHost).All(IsPublic);
            }
            catch (SocketException)
            {
                return false;
            }
        }

        static bool IsPublic(IPAddress address)
        {
            // Mapped addresses are unwrapped so they go through the IPv4 test.
            if (address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();
            byte[] b = address.GetAddressBytes();
            // The second-octet masks cover ranges: 172 with (b[1] & 0xF0)==16 matches second
            // octets 16 to 31, and 100 with (b[1] & 0xC0)==64 matches 64 to 127.
            if (address.AddressFamily == AddressFamily.InterNetwork)
                return !(b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224 || (b[0] == 169 && b[1] == 254) || (b[0] == 172 && (b[1] & 0xF0) == 16)
                    || (b[0] == 192 && b[1] == 168) || (b[0] == 100 && (b[1] & 0xC0) == 64));
            // (b[0] & 0xFE)==0xFC matches a first byte of 0xFC or 0xFD.
            return !(IPAddress.IsLoopback(address) || address.Equals(IPAddress.IPv6None) || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal
                || address.IsIPv6Multicast || (b[0] & 0xFE) == 0xFC);
        }
    }
}
