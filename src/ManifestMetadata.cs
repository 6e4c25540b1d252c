namespace AutoUpdateApp
{
    /// <summary>
    /// What a manifest Item promises of its file: Size is -1 and SHA256 null where not given.
    /// </summary>
    internal sealed class ManifestMetadata
    {
        public long Size = -1;
        public string SHA256;
    }
}
