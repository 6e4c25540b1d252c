using System.Configuration;
using System.Globalization;
using System.IO;
using System.Xml;

namespace AutoUpdateApp
{
    /// <summary>
    /// How much of a manifest Item is trusted: in strict mode its Size and SHA256, in the legacy
    /// compatible mode only its Path and Link.
    /// </summary>
    internal static class ManifestPolicy
    {
        public static bool StrictMode()
        {
            return ConfigurationManager.AppSettings["StrictManifest"] == "true";
        }

        public static ManifestMetadata ReadItem(XmlNode item, bool strict)
        {
            var meta = new ManifestMetadata();
            if (!strict) return meta;
            if (item["Size"] != null)
            {
                if (!long.TryParse(item["Size"].InnerText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out meta.Size))
                    throw new IOException("Size không hợp lệ: " + item["Size"].InnerText);
            }
            if (item["SHA256"] != null)
            {
                string sha = item["SHA256"].InnerText.Trim().ToLowerInvariant();
                if (sha.Length != 64 || sha.Trim("0123456789abcdef".ToCharArray()).Length != 0)
                    throw new IOException("SHA256 không hợp lệ: " + item["SHA256"].InnerText);
                meta.SHA256 = sha;
            }
            return meta;
        }
    }
}
