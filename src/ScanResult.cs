using System.Collections.Generic;

namespace FennoNo
{
    /// <summary>
    /// What Scanner.Run hands back: the report, the values kept off it (Local) and the serial
    /// hash, which is null when the serial was missing or a placeholder.
    /// </summary>
    public sealed class ScanResult
    {
        public Dictionary<string, object> Report;
        public Dictionary<string, object> Local;
        public string SerialHash;
    }
}
