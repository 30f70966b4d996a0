/*
 * Turns the facts about disk maintenance into rows for the check: one for SSD TRIM and one for
 * automatic drive optimization. Each row is either "ok" or "verifica"; a "verifica" row adds a
 * reason, an action and a resolution key. A fact that could not be read (null) produces no row.
 */
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Le righe del controllo della manutenzione dei dischi: il TRIM degli SSD e l'ottimizzazione automatica.</summary>
public static class DischiManutenzione
{
    public static List<VoceControllo> Voci(FattiDischi? f)
    {
        var voci = new List<VoceControllo>();
        // Without facts the result is an empty list, not null, so callers can always enumerate it.
        if (f == null) return voci;
        string area = Loc.T("Manutenzione", "Maintenance");
        // The TRIM row needs an SSD and a known TRIM state; the `is { } trim` pattern unwraps the
        // nullable bool, so an unknown state skips the row entirely.
        if (f.HaSsd && f.TrimAcceso is { } trim)
            voci.Add(trim
                ? new VoceControllo { Area = area, Titolo = Loc.T("TRIM degli SSD", "SSD TRIM"), Gravita = "ok",
                    Esito = Loc.T("Il TRIM è acceso: l'SSD sa quali blocchi sono liberi.", "TRIM is on: the SSD knows which blocks are free.") }
                : new VoceControllo { Area = area, Titolo = Loc.T("TRIM degli SSD", "SSD TRIM"), Gravita = "verifica",
                    Esito = Loc.T("Il TRIM è spento.", "TRIM is off."),
                    Perche = Loc.T("Senza, l'SSD rallenta col tempo e si consuma di più. Di serie Windows lo tiene acceso.", "Without it, the SSD slows down over time and wears more. Windows keeps it on by default."),
                    Azione = Loc.T("Riaccendi il TRIM", "Turn TRIM back on"), Risoluzione = "dischi.trim-accendi" });
        // This row does not depend on the disk type. Only its reason does: with a mechanical drive
        // it speaks of fragmentation, otherwise of TRIM sent to SSDs.
        if (f.OttimizzazioneAccesa is { } accesa)
            voci.Add(accesa
                ? new VoceControllo { Area = area, Titolo = Loc.T("Ottimizzazione dei dischi", "Drive optimization"), Gravita = "ok",
                    Esito = Loc.T("Windows ottimizza i dischi da solo, ogni settimana.", "Windows optimizes the drives by itself, every week.") }
                : new VoceControllo { Area = area, Titolo = Loc.T("Ottimizzazione dei dischi", "Drive optimization"), Gravita = "verifica",
                    Esito = Loc.T("L'ottimizzazione automatica dei dischi è spenta.", "Automatic drive optimization is off."),
                    Perche = f.HaMeccanici
                        ? Loc.T("Un disco meccanico frammentato diventa lento; Windows di serie lo ottimizza ogni settimana.", "A fragmented mechanical drive gets slow; Windows optimizes it every week by default.")
                        : Loc.T("Di serie Windows la tiene accesa: manda il TRIM agli SSD anche quando non lo fa il file system.", "Windows keeps it on by default: it sends TRIM to SSDs even when the file system doesn't."),
                    Azione = Loc.T("Riaccendi l'ottimizzazione", "Turn optimization back on"), Risoluzione = "dischi.ottimizzazione-accendi" });
        return voci;
    }
}
