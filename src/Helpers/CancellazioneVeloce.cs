using System;
using System.Threading;
using System.Threading.Tasks;

namespace BraleTra.Helpers;

/// <summary>
/// Quanti fili cancellano insieme: i file si tolgono in parallelo, ma senza prendersi tutto il
/// processore né il disco.
/// </summary>
public static class CancellazioneVeloce
{
    /// <summary>Metà dei processori, da due a otto.</summary>
    public static int Fili { get; } = Math.Clamp(Environment.ProcessorCount / 2, 2, 8);

    /// <summary>Le opzioni per un <see cref="Parallel"/> che cancella.</summary>
    public static ParallelOptions Opzioni(CancellationToken ferma = default) =>
        new() { MaxDegreeOfParallelism = Fili, CancellationToken = ferma };
}
