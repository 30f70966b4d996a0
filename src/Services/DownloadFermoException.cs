using System;
using System.IO;

namespace BraleTra.Services;

/// <summary>Un download che non riceve più byte da troppo tempo.</summary>
public sealed class DownloadFermoException : IOException
{
    /// <summary>
    /// The message gives whole seconds, truncated: 90.9 s stalled after 1048576 bytes reads
    /// "download fermo da 90 secondi dopo 1048576 byte".
    /// </summary>
    public DownloadFermoException(long ricevuti, TimeSpan fermo)
        : base("download fermo da " + ((int)fermo.TotalSeconds).ToString() + " secondi dopo " + ricevuti.ToString() + " byte")
    {
    }
}
