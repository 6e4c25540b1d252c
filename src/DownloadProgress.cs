namespace AutoUpdateApp
{
    /// <summary>Reports a download's bytes so far and its length, or -1 where the server sends none.</summary>
    internal delegate void DownloadProgress(long got, long length);
}
