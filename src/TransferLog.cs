namespace AutoUpdateApp
{
    /// <summary>Receives one line of an update's log.</summary>
    internal delegate void TransferLog(string text);
}
