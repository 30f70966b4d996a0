using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Com'era prima e com'è dopo un lavoro: la riga che il riquadro "Prima / Dopo" mostra.</summary>
public sealed class EsitoPrimaDopo
{
    public string Titolo { get; init; } = "";
    public string Prima { get; init; } = "";
    public string Dopo { get; init; } = "";
    /// <summary>Quello che è cambiato, detto a parole.</summary>
    public string Frase { get; init; } = "";
}

/// <summary>Costruisce l'esito "Prima / Dopo" della pulizia e dell'avvio.</summary>
public static class PrimaDopo
{
    /// <summary>Lo spazio libero prima e dopo una pulizia. Una lettura del disco a -1 non si è potuta fare:
    /// al suo posto resta un trattino.</summary>
    public static EsitoPrimaDopo DaPulizia(long liberiPrima, long liberiDopo, long liberati, int eliminati, int saltati)
    {
        var frase = Loc.T("Liberati {0}: {1} file eliminati.", "Freed {0}: {1} files deleted.", CleanupService.FormatBytes(liberati), eliminati);
        if (saltati > 0)
            frase += " " + Loc.N(saltati, "Uno era in uso e resta.", "{0} erano in uso e restano.", "One was in use and stays.", "{0} were in use and stay.");
        return new EsitoPrimaDopo
        {
            Titolo = Loc.T("Spazio libero sul disco", "Free space on the drive"),
            Prima = liberiPrima < 0 ? "—" : CleanupService.FormatBytes(liberiPrima),
            Dopo = liberiDopo < 0 ? "—" : CleanupService.FormatBytes(liberiDopo),
            Frase = frase,
        };
    }

    /// <summary>I programmi che partono all'accensione prima e dopo. Con un programma nominato e il suo
    /// costo misurato (secondi a 0 o più) la frase dice quanto si è alleggerito l'avvio.</summary>
    public static EsitoPrimaDopo DaAvvio(int programmiPrima, int programmiDopo, string nome, double secondi, int accensioni)
    {
        var tolti = programmiPrima - programmiDopo;
        var frase = string.IsNullOrEmpty(nome)
            ? Loc.N(tolti, "Un programma in meno all'avvio.", "{0} programmi in meno all'avvio.", "One program fewer at startup.", "{0} programs fewer at startup.")
            : Loc.T("{0} non parte più all'avvio.", "{0} no longer starts at startup.", nome);
        if (secondi >= 0 && accensioni > 0)
            frase += " " + Loc.T("Pesava circa {0} secondi a ogni accensione (misurati su {1}).",
                "It took about {0} seconds at each start (measured over {1}).", Loc.Numero(secondi),
                Loc.N(accensioni, "un'accensione", "{0} accensioni", "one start", "{0} starts"));
        return new EsitoPrimaDopo
        {
            Titolo = Loc.T("Programmi che partono all'avvio", "Programs that start at startup"),
            Prima = programmiPrima.ToString(),
            Dopo = programmiDopo.ToString(),
            Frase = frase,
        };
    }
}
