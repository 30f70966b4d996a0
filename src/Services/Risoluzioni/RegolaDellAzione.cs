using System;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Decide se una diagnosi ha davvero qualcosa da fare da qui, e toglie la gravità ai segnali
/// che da qui non si possono risolvere. La regola vale per i segnali, non per l'etichetta della
/// diagnosi: una scansione può trovare più affari insieme, e ognuno ha la sua azione.
/// </summary>
public static class RegolaDellAzione
{
    /// <summary>
    /// La diagnosi punta a una scheda di riparazione del catalogo: lo dice la classe.
    /// </summary>
    public static bool HaRiparaDellaScheda(DiagnosiGuaio d) => d is DiagnosiRete || d is DiagnosiUsb
        || d is DiagnosiBluetooth || d is DiagnosiAudio || d is DiagnosiStampa || d is DiagnosiWindowsUpdate
        || d is DiagnosiStore || d is DiagnosiEsplora || d is DiagnosiRicerca || d is DiagnosiOra;

    /// <summary>
    /// La diagnosi può essere risolta da qui, per qualunque strada: con una cura del motore,
    /// riattivando un servizio, aprendo Gestione dispositivi, con una scheda di riparazione o
    /// con un'azione sua. Senza strada la diagnosi resta informativa.
    /// </summary>
    public static bool HaAzioneRisolutiva(DiagnosiGuaio d)
    {
        if (d == null) return false;
        // Ha una cura del motore, un servizio da riattivare o serve la Gestione dispositivi.
        if (!string.IsNullOrEmpty(d.CuraConsigliata) || SaRiattivare(d) || d.ServeGestioneDispositivi)
            return true;
        if (HaRiparaDellaScheda(d)) return true;
        return HaAzionePropria(d);
    }

    /// <summary>
    /// Un problema che si risolve con un'azione propria della diagnosi: spazio da recuperare,
    /// privacy di microfono e webcam, prestazioni, driver dal produttore, avvio da correggere.
    /// </summary>
    public static bool HaAzionePropria(DiagnosiGuaio d)
    {
        return d is DiagnosiSpazioNascosto s ? s.Fatti != null && s.Fatti.WindowsOldGb > 0
             : d is DiagnosiMicrofonoWebcam w ? w.ServePrivacy
             : d is DiagnosiMemoria m ? m.RimandaAPrestazioni
             : d is DiagnosiDriver dr ? dr.PaginaProduttore.Length > 0
             : d is DiagnosiVideo v ? v.SitoDriver.Length > 0
             : d is DiagnosiAvvioSospetto av ? av.SiSpegneInAvvio   // c'è da correggere l'avvio
             : false;
    }

    /// <summary>
    /// Se il computer è gestito, come ricordato l'ultima volta. Sotto le prove automatiche
    /// vale sempre «non gestito».
    /// </summary>
    private static bool? GestitoDiSerie()
    {
        return Recupero.AccessoAiDischi.SottoProveAutomatiche ? false : PcGestito.Ricordato();
    }

    /// <summary>
    /// Se si può riattivare il servizio di questo caso: lista bianca, e il computer di sicuro non gestito.
    /// Il rilevamento passa da <see cref="LeggiGestito"/>; un errore vale come «non si sa».
    /// </summary>
    public static bool SaRiattivare(DiagnosiGuaio d)
    {
        if (d == null || !d.ServeRiattivare || !CuraServizi.InListaBianca(d.ServizioDaRiattivare)) return false;
        bool? g;
        try { g = LeggiGestito(); }
        catch { g = null; }
        // Only a certain "not managed" allows reactivation. Both null (unknown) and a thrown error
        // count as managed.
        return g == false;
    }

    /// <summary>
    /// Il segnale si risolve da qui: il suo campo RisoltoDa dice con quale strada, e può
    /// elencarne più d'una separate da «|».
    /// </summary>
    public static bool SegnaleRisolvibile(DiagnosiGuaio d, SegnaleGuaio? s)
    {
        if (d == null || s == null) return false;
        // Basta che una delle strade elencate risolva.
        string da = s.RisoltoDa ?? "";   // null si legge come ""
        // "a|b" is true if either path works. Empty pieces such as the one in "a||b" are skipped,
        // so they never fall back to the "" case.
        if (da.Contains('|'))
            return da.Split('|').Any(a => a.Length > 0 && Una(d, a.Trim()));
        return Una(d, da);
    }

    /// <summary>
    /// Any name that is not a keyword is compared exactly with CuraConsigliata, so a signal can ask
    /// for one specific engine cure.
    /// </summary>
    private static bool Una(DiagnosiGuaio d, string da) => da switch
    {
        "nessuna" => false,
        "ripara" => HaRiparaDellaScheda(d),
        "riattiva" => SaRiattivare(d),       // ServizioDaRiattivare in lista bianca, e solo se computer non gestito
        "dispositivi" => d.ServeGestioneDispositivi || d.CuraConsigliata == "dispositivi.apri",
        "propria" => HaAzionePropria(d),
        // Nessuna strada indicata: vale qualunque azione della diagnosi.
        "" => !string.IsNullOrEmpty(d.CuraConsigliata) || SaRiattivare(d)
                || d.ServeGestioneDispositivi || HaAzionePropria(d),
        _ => string.Equals(d.CuraConsigliata, da, StringComparison.Ordinal),
    };

    /// <summary>
    /// Lettura di «il computer è gestito» usata da <see cref="SaRiattivare"/>. Di serie è la lettura
    /// del sistema; le prove la possono sostituire.
    /// </summary>
    public static System.Func<bool?> LeggiGestito { get; set; } = GestitoDiSerie;

    /// <summary>
    /// Toglie la gravità ai segnali scelti come «non conta» o che da qui non si possono risolvere,
    /// e ricalcola la gravità della diagnosi. Se non resta nulla di grave, la diagnosi diventa
    /// informativa con una spiegazione. Restituisce true se ha cambiato qualcosa.
    /// </summary>
    public static bool Applica(DiagnosiGuaio d)
    {
        // Se il servizio non si può riattivare da qui, la diagnosi non lo chiede più.
        if (d != null && d.ServeRiattivare && !SaRiattivare(d)) d.ServeRiattivare = false;
        if (d == null || !d.Letta || d.NonPresente || d.Gravita == GravitaGuaio.Nessuna) return false;
        var gravi = d.Segnali.Where(s => s.Gravita != GravitaGuaio.Nessuna).ToList();
        if (gravi.Count == 0)
        {
            // Nessun segnale grave: se c'è un'azione la diagnosi resta risolvibile,
            // altrimenti è informazione pura.
            if (HaAzioneRisolutiva(d)) return false;
            d.Gravita = GravitaGuaio.Nessuna;
            d.Informativa = true;
            return true;
        }
        bool altri = false;
        foreach (var s in gravi)
            if ((s.Scelta ?? "").Length > 0)
            {
                // La scelta: il segnale non conta più come problema, e la riga lo dice in coda.
                s.Gravita = GravitaGuaio.Nessuna;
                var tolto = s.Scelta.Trim();
                if (!(s.Dettaglio ?? "").Contains(tolto))
                    s.Dettaglio = ((s.Dettaglio ?? "").Trim() + " " + Loc.T("Non conta come problema: {0}", "Not counted as a problem: {0}", tolto.TrimEnd('.')) + ".").Trim();
                altri = true;
            }
            else if (!SegnaleRisolvibile(d, s)) { s.Gravita = GravitaGuaio.Nessuna; altri = true; }
        if (!altri) return false;
        var peggiore = DiagnosiGuaio.Peggiore(d.Segnali);
        // Severity is only ever lowered here, never raised above what the diagnosis already had.
        if (peggiore < d.Gravita) d.Gravita = peggiore;
        if (d.Gravita == GravitaGuaio.Nessuna)
        {
            // Non è rimasto nessun guaio: la diagnosi diventa informativa e la spiegazione lo dice.
            d.Informativa = true;
            // Le frasi che i segnali hanno detto (la scelta o il fuori dal computer).
            var fatto = gravi.Select(s => (s.Scelta ?? "").Trim().TrimEnd('.')).FirstOrDefault(x => x.Length > 0);
            var fuori = gravi.Select(s => (s.FuoriDalComputer ?? "").Trim().TrimEnd('.')).FirstOrDefault(x => x.Length > 0);
            d.Spiegazione = fatto != null ? Loc.T("Niente da sistemare: {0}.", "Nothing to fix: {0}.", fatto)
                          : fuori != null ? Loc.T("Niente da sistemare nel computer: {0}.", "Nothing to fix in the computer: {0}.", fuori)
                          : Loc.T("Niente da sistemare: quello che c'è qui sotto è da sapere, e non ha un'azione che lo risolva.",
                                  "Nothing to fix: what's below is good to know, and has no action that resolves it.");
        }
        return true;
    }
}
