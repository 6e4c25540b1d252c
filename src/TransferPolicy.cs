namespace AutoUpdateApp
{
    /// <summary>
    /// Time-outs and tries for the update's downloads.
    /// </summary>
    internal sealed class TransferPolicy
    {
        /// <summary>Wait 60 s for a connection, 120 s for each read, and try each file at most 3 times.</summary>
        public static readonly TransferPolicy Default = new TransferPolicy { ConnectTimeout = 60000, ReadTimeout = 120000, Tries = 3 };

        public int ConnectTimeout, ReadTimeout, Tries;
    }
}
