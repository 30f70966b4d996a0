/*
 * Adds warnings to a caller-supplied list when the running Windows version has lost, or will soon
 * lose, its support. The last supported day comes from a lookup on product, registry version,
 * edition and product type; an unknown combination adds nothing. Windows 10 always gets exactly
 * one signal, more severe once the extended-updates end date has passed. Other versions get a
 * severe signal after their last day, a milder one within 90 days, and none otherwise. Days are
 * counted from f.Adesso, not the system clock.
 */
using System;
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

// Visita dei fatti di Windows Update.
// No UI qui, solo i segnali.
public sealed partial class DottoreWindowsUpdate
{
    // Supporto di Windows: avvisa se la versione non riceve più
    // aggiornamenti o li riceve ancora per poco.
    public static void SegnaleSupporto(FattiWindowsUpdate f,
                                       List<SegnaleGuaio> s)
    {
        // Uses the localized date pattern and date culture, so the dates follow the language of
        // the surrounding text.
        static string giorno(DateTime j) =>
            j.ToString(Loc.FormatoData("dd/MM/yyyy"),
                       Loc.CulturaDelleDate);

        // A null result means the version is not known, so the method returns and leaves the list
        // unchanged.
        DateTime? fine = DottoreSicurezzaWindows.UltimoGiornoDiSupporto(
            f.Prodotto, f.VersioneRegistro, f.Edizione, f.TipoProdotto);
        if (fine == null) return; // versione sconosciuta: si sta zitti

        // Trim removes the stray edge space when either part is empty, e.g. "Windows 11 " becomes
        // "Windows 11".
        string nome = (f.Prodotto + " " + f.VersioneRegistro).Trim();
        // The match is exact apart from letter case. Because this branch runs before the day
        // count, Windows 10 never gets the generic ended or expiring signals.
        if (string.Equals(f.Prodotto, "Windows 10",
                          StringComparison.OrdinalIgnoreCase))
        {
            // Windows 10: il supporto normale è finito, resta il ponte
            // degli aggiornamenti estesi (ESU).
            // Iscrizione non leggibile dall'app: si mostra la data e si
            // dice dove verificarla.
            bool esuFiniti = f.Adesso.Date
                > DottoreSicurezzaWindows.FineEsuWindows10;
            // The comparison above is strict, so on the ESU end day itself the severity is still
            // DaGuardare.
            s.Add(new SegnaleWindowsUpdate
            {
                Codice = "supporto-windows10",
                Gravita = esuFiniti ? GravitaGuaio.InDifficolta
                                    : GravitaGuaio.DaGuardare,
                Titolo = Loc.T(
                    "Windows 10 non riceve più gli aggiornamenti normali dal {0}",
                    "Windows 10 hasn't received regular updates since {0}",
                    giorno(fine.Value.AddDays(1))),
                Dettaglio = esuFiniti
                    ? Loc.T(
                        "Anche gli aggiornamenti estesi (ESU) sono finiti il {0}: le falle scoperte da allora non vengono più corrette.",
                        "The extended updates (ESU) ended too, on {0}: flaws found since then are no longer fixed.",
                        giorno(DottoreSicurezzaWindows.FineEsuWindows10))
                    : Loc.T(
                        "Con gli aggiornamenti estesi (ESU) le correzioni di sicurezza arrivano fino al {0}. L'iscrizione si vede in Impostazioni → Windows Update (BraleTra non la legge).",
                        "With the extended updates (ESU) security fixes arrive until {0}. Enrollment shows in Settings → Windows Update (BraleTra doesn't read it).",
                        giorno(DottoreSicurezzaWindows.FineEsuWindows10)),
                RisoltoDa = "windows-update.impostazioni",
            });
            // Returning here stops the generic checks below from adding a second signal.
            return;
        }

        // Only calendar dates are compared, so the time of day has no effect. If fine is 31 Jan,
        // then at 10:00 on 1 Feb the count is -1 (ended), and on 31 Jan it is 0 (still supported,
        // expiring).
        int giorniAllaFine = (int)(fine.Value.Date - f.Adesso.Date).TotalDays;
        if (giorniAllaFine < 0)
        {
            // The title shows the day after fine as the first unsupported day, while the detail
            // shows fine itself.
            s.Add(new SegnaleWindowsUpdate
            {
                Codice = "supporto-finito",
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = Loc.T(
                    "{0}: la versione non riceve più aggiornamenti di sicurezza dal {1}",
                    "{0}: this version hasn't received security updates since {1}",
                    nome, giorno(fine.Value.AddDays(1))),
                Dettaglio = Loc.T(
                    "L'ultimo giorno di supporto era il {0}. Serve la versione nuova di Windows: è gratuita e arriva da Windows Update. Se non la propone, può essere in pausa o bloccata.",
                    "The last day of support was {0}. The new Windows version is needed: it's free and comes through Windows Update. If it isn't offered, updates may be paused or blocked.",
                    giorno(fine.Value)),
                RisoltoDa = "windows-update.impostazioni",
            });
        }
        else if (giorniAllaFine <= 90)
        {
            // The range is 0 to 90 days inclusive; beyond 90 days no signal is added.
            s.Add(new SegnaleWindowsUpdate
            {
                Codice = "supporto-in-scadenza",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("{0} riceve aggiornamenti fino al {1}",
                               "{0} gets updates until {1}",
                               nome, giorno(fine.Value)),
                Dettaglio = Loc.T(
                    "Dopo questa data la versione non riceve più correzioni di sicurezza: serve la versione nuova, gratuita, che arriva da Windows Update.",
                    "After that date this version no longer gets security fixes: the new, free version is needed, and it comes through Windows Update."),
                RisoltoDa = "windows-update.impostazioni",
            });
        }
    }
}
