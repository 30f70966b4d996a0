using System;
using BraleTra.Helpers;

namespace BraleTra.Services.Recupero;

/// <summary>
/// Quanto dura una ricerca, detto prima di farla partire: dalla grandezza del disco e dal tipo
/// di supporto, a una velocità di lettura tipica di ciascuno.
/// </summary>
public static class StimaTempo
{
    /// <summary>Byte al secondo letti di solito da ogni tipo di supporto.</summary>
    private static double Velocita(TipoSupporto supporto) => supporto switch
    {
        TipoSupporto.StatoSolido => 400e6,
        TipoSupporto.Meccanico => 120e6,
        TipoSupporto.Rimovibile => 30e6,
        _ => 100e6,
    };

    /// <summary>
    /// La ricerca veloce legge il Cestino e la tabella dei file, che occupa di solito intorno
    /// all'uno per cento dello spazio usato. 0 se il disco non si conosce.
    /// </summary>
    public static int SecondiVeloce(UnitaRecupero? unita)
    {
        if (unita is null || unita.ByteTotali <= 0) return 0;
        long usati = Math.Max(0, unita.ByteTotali - unita.ByteLiberi);
        return (int)Math.Ceiling(usati * 0.01 / Velocita(unita.Supporto));
    }

    /// <summary>La ricerca a fondo legge anche tutto lo spazio libero: vuota se non lo si sa.</summary>
    public static string AFondo(UnitaRecupero? unita)
    {
        if (unita is null || unita.ByteLiberi <= 0) return "";
        var secondi = SecondiVeloce(unita) + unita.ByteLiberi / Velocita(unita.Supporto);
        return InParole((int)Math.Ceiling(secondi));
    }

    /// <summary>«circa 3 minuti», «circa 2 ore»: in minuti sotto le due ore, in ore sopra.</summary>
    public static string InParole(int secondi)
    {
        int minuti = Math.Max(1, (int)Math.Round(secondi / 60.0));
        if (minuti < 120)
            return Loc.N(minuti, "circa 1 minuto", "circa {0} minuti", "about 1 minute", "about {0} minutes");
        int ore = (int)Math.Round(minuti / 60.0);
        return Loc.N(ore, "circa 1 ora", "circa {0} ore", "about 1 hour", "about {0} hours");
    }
}
