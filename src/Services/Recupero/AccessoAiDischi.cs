using System;
using System.Reflection;

namespace BraleTra.Services.Recupero;

/// <summary>
/// Sotto le prove automatiche nessuno apre i dischi veri né scrive i dati veri del programma:
/// chi legge un disco o un archivio lo chiede qui prima.
/// </summary>
public static class AccessoAiDischi
{
    private static readonly Lazy<bool> _sottoProve = new(() =>
        (Assembly.GetEntryAssembly()?.GetName().Name ?? "").StartsWith("testhost", StringComparison.OrdinalIgnoreCase));

    /// <summary>Vero quando il processo è quello che esegue le prove automatiche.</summary>
    public static bool SottoProveAutomatiche => _sottoProve.Value;

    /// <summary>L'unica unità ("X") che una prova può aprire per davvero; vuota: nessuna.</summary>
    public static string UnitaDelBancoDalVivo { get; internal set; } = "";

    /// <summary>Ferma, sotto le prove automatiche, un accesso ai dischi veri.</summary>
    public static void VietaSottoProve(string cosa)
    {
        if (SottoProveAutomatiche)
            throw new InvalidOperationException("Vietato sotto le prove automatiche: " + cosa);
    }
}
