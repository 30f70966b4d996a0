using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il «lento adesso» nella scheda della lentezza: quello che «Guarda adesso» ha visto da poco, la
/// cura che gli corrisponde, e il piano energetico che frena il processore, a meno che non l'abbia
/// scelto la persona (dalle Regolazioni, o rimettendolo con Annulla): una scelta non è un guasto.
/// </summary>
public static class LentoAdesso
{
    /// <summary>Il lavoro con cui la scelta del piano energetico resta tra le eccezioni.</summary>
    public const string LavoroDelPiano = "energia.piano";

    /// <summary>Quanto resta valido quello che si è visto.</summary>
    public const int MinutiDelVisto = 20;

    /// <summary>Il piano e il tetto del processore a corrente, in una chiave; vuota se il piano non si è letto.</summary>
    public static string ImprontaDelPiano(PianoEnergetico? piano)
        => piano is { Letto: true } && piano.Piano.Length > 0
            ? piano.Piano.Trim().ToLowerInvariant() + "|" + (piano.ProcMaxCa?.ToString() ?? "")
            : "";

    /// <summary>Il nome della scelta della persona se il piano di adesso è quello che ha scelto; vuoto altrimenti.</summary>
    public static string SceltaDiAdesso(PianoEnergetico? piano)
    {
        var impronta = ImprontaDelPiano(piano);
        if (impronta.Length == 0) return "";
        var chiave = LavoroDelPiano + ":" + impronta;
        return Eccezioni.Correnti.Elenco("scelta")
            .FirstOrDefault(e => string.Equals(e.Chiave, chiave, StringComparison.OrdinalIgnoreCase))?.Nome ?? "";
    }

    /// <summary>La persona ha appena cambiato l'energia dalle Regolazioni: il piano di adesso è una sua scelta.</summary>
    public static void SegnaLaScelta(string scelta)
    {
        try
        {
            var impronta = ImprontaDelPiano(PianoAttivo());
            if (impronta.Length > 0) Eccezioni.Correnti.MettiScelta(LavoroDelPiano, impronta, scelta, DateTime.Now);
        }
        catch (Exception ex) { Log.Warn("lento-adesso", "scelta del piano non segnata: " + ex.Message); }
    }

    private static PianoEnergetico PianoAttivo()
    {
        if (PianoDiWindows.Attivo() is not { } attivo) return new PianoEnergetico { Letto = false };
        var max = PianoDiWindows.Leggi(attivo, PianoDiWindows.GruppoProcessore, PianoDiWindows.ProcessoreMassimo).Ca;
        return new PianoEnergetico { Letto = true, Piano = attivo.ToString(), ProcMaxCa = (int?)max };
    }

    /// <summary>Quello che si è visto, in una frase per la scheda.</summary>
    public static string TitoloPerLaScheda(VistoAdesso? visto)
    {
        if (visto == null) return "";
        if (visto.Chiave == "misura-insufficiente")
            return Loc.T("non si è potuto misurare abbastanza", "it couldn't be measured enough");
        if (!visto.Carico)
            return Loc.T("il computer non era sotto sforzo", "the computer wasn't under strain");
        return visto.Titolo.Length > 0 ? visto.Titolo : Loc.T("il computer era sotto sforzo", "the computer was under strain");
    }

    /// <summary>
    /// I segnali del momento: il piano energetico che frena il processore a corrente (se non è una
    /// scelta), e quello che «Guarda adesso» ha visto negli ultimi minuti, se non è già stato riparato.
    /// </summary>
    public static void Segnali(FattiLentezza f, DiagnosiLentezza d)
    {
        if (f == null || d == null) return;
        if (f.Piano is { FrenaACorrente: true } piano && piano.SuBatteria != true && f.SceltaPiano.Length == 0)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "piano-energetico",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Il piano energetico frena il processore", "The power plan holds the processor back"),
                Dettaglio = piano.Risparmio
                    ? Loc.T("È attivo «Risparmio energia» anche con il computer alla corrente: il processore va più piano di quanto potrebbe.",
                        "“Power saver” is on even with the computer plugged in: the processor runs slower than it could.")
                    : Loc.T("Il piano energetico lascia al processore al massimo il {0}% anche alla corrente.",
                        "The power plan lets the processor reach at most {0}% even when plugged in.", piano.ProcMaxCa ?? 0),
            });

        var visto = f.Visti?.Where(x => x != null && x.Quando <= f.Adesso && x.Quando >= f.Adesso.AddMinutes(-MinutiDelVisto))
            .OrderBy(x => x.Quando).LastOrDefault();
        if (visto is { Carico: true } && !(f.RiparatoAlle is { } riparato && visto.Quando <= riparato))
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "adesso",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Maiuscola(TitoloPerLaScheda(visto)),
                Dettaglio = Loc.T("Visto alle {0} con «Guarda adesso».", "Seen at {0} with “Look now”.",
                    visto.Quando.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate)),
                Quando = visto.Quando.ToString("yyyy-MM-dd HH:mm"),
            });
    }

    /// <summary>
    /// La cura di quello che si è visto, con il testo del pulsante; vuota se non ce n'è una. Con la
    /// memoria di riserva impostata a mano il programma che cresce non si riavvia: prima va rimessa
    /// automatica, dalle Regolazioni.
    /// </summary>
    public static (string Cura, string Etichetta) CuraPer(VistoAdesso? visto, bool pagingAMano)
    {
        if (visto is not { Carico: true }) return ("", "");
        return visto.Chiave switch
        {
            "programma-domina" or "browser-scheda-impazzita" or "disco-un-programma" or "programma-bloccato"
                => ("processo.chiudi", Loc.T("Chiudi il programma", "Close the program")),
            "indicizzazione" => ("processo.calma", Loc.T("Ferma per ora l'indicizzazione", "Pause indexing for now")),
            "memoria-che-cresce" when !pagingAMano
                => ("memoria.riavvia-chi-cresce", Loc.T("Riavvia il programma che cresce", "Restart the growing program")),
            "troppo-caldo" => ("temperatura.chiudi", Loc.T("Chiudi il programma che scalda", "Close the program heating it up")),
            _ => ("", ""),
        };
    }

    private static string Maiuscola(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];
}
