/*
 * Builds the one-step guide for choosing a power profile, and maps the profile codes max, balanced
 * and quiet to readable names. Crea makes a fresh PuntoDiPartenza<string> for each engine, which
 * the step condition reads and whose Azzera method the engine receives as its third argument.
 * MessaggioProfilo and MessaggioFine both use Nome to show the active profile. The file also
 * declares HardwareDetail, a plain data holder.
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    // GuidaDellEnergia — la guida di Opzioni e privacy › "Energia e prestazioni", a 1 passo:
    // scegliere il profilo.
    public static class GuidaDellEnergia
    {
        // Il passo della pagina. Identificatore interno, non si legge.
        public const string Profilo = "profilo";

        public static MotoreDelCoach Crea(Func<StatoDellEnergiaPerIlCoach> stato)
        {
            if (stato == null)
            {
                throw new ArgumentNullException(nameof(stato));
            }

            // One instance is created per call to Crea, so two engines never share it; the step
            // condition reads it and cEra.Azzera is handed to the engine.
            var cEra = new PuntoDiPartenza<string>();

            return new MotoreDelCoach(new System.Collections.Generic.List<PassoDiGuida>
            {
                new PassoDiGuida(Profilo, () =>
                    cEra.Cambiato(stato().Letto, stato().Profilo ?? "") && (stato().Profilo ?? "").Length > 0,
                    () => MessaggioProfilo(stato()),
                    finale: true)
            }, () => MessaggioFine(stato()), cEra.Azzera);
        }

        // Il nome leggibile di un profilo: max/balanced/quiet. Vuoto per un valore che non è
        // nessuno dei tre.
        public static string Nome(string profilo)
        {
            // Matching is exact and case-sensitive, so "Max" or " max" gives "" just like an
            // unknown code. A null profile also falls to default and gives "".
            switch (profilo)
            {
                case "max":
                    return BraleTra.Helpers.Loc.T("Prestazioni massime", "Maximum performance");
                case "balanced":
                    return BraleTra.Helpers.Loc.T("Bilanciato", "Balanced");
                case "quiet":
                    return BraleTra.Helpers.Loc.T("Silenzioso", "Quiet");
                default:
                    return "";
            }
        }

        private static MessaggioDelCoach MessaggioProfilo(StatoDellEnergiaPerIlCoach s)
        {
            // An empty name here means the profile matched none of the three codes, which selects
            // the last instruction below.
            string attivo = Nome(s.Profilo);
            // Checks in order: settings not yet read, then no right to change them, then a known
            // active profile, then no matching profile. An unread state shows the wait text
            // whatever the other flags say.
            string cosa = !s.Letto
                ? Loc.T("BraleTra sta leggendo le impostazioni di energia di Windows: un momento.", "BraleTra is reading the Windows power settings: one moment.")
                : !s.SiPuoCambiare
                    ? Loc.T("Da qui adesso i profili non si possono cambiare: servono i diritti di amministratore, come dice l'avviso sopra le schede.", "From here the profiles can't be changed right now: administrator rights are needed, as the notice above the cards says.")
                    : attivo.Length > 0
                        ? Loc.T("Adesso è acceso “{0}”. Nel riquadro evidenziato scegli con un clic il profilo che vuoi: si applica subito. Se ti va bene quello che c'è, esci dalla guida.", "Right now “{0}” is on. In the highlighted box click the profile you want: it applies right away. If the current one suits you, leave the guide.", attivo)
                        : Loc.T("Adesso le regolazioni non combaciano con nessun profilo. Nel riquadro evidenziato scegli con un clic quello che vuoi: si applica subito.", "Right now the settings don't match any profile. In the highlighted box click the one you want: it applies right away.");

            // The reason names missing administrator rights when SiPuoCambiare is false; otherwise
            // it says the profile is unchanged. The done label reuses attivo.
            return new MessaggioDelCoach(
                "",
                Loc.T("Scegli il profilo", "Choose the profile"),
                cosa,
                Loc.T("“Bilanciato” va bene quasi sempre; “Prestazioni massime” per giochi e lavori pesanti; “Silenzioso” per scaldare meno e far durare la batteria.", "“Balanced” is fine almost always; “Maximum performance” for games and heavy work; “Quiet” to run cooler and make the battery last."),
                !s.SiPuoCambiare ? Loc.T("Mancano i diritti di amministratore per cambiare le impostazioni di energia.", "Administrator rights to change power settings are missing.") : Loc.T("Il profilo è ancora quello di prima: non ne è stato scelto un altro.", "The profile is still the previous one: no other has been chosen."),
                Loc.T("profilo acceso: {0}", "profile on: {0}", attivo));
        }

        /// <summary>
        /// Reads the state again to name the profile that is now active.
        /// </summary>
        private static MessaggioDelCoach MessaggioFine(StatoDellEnergiaPerIlCoach s)
        {
            return new MessaggioDelCoach(
                "",
                Loc.T("Profilo cambiato", "Profile changed"),
                Loc.T("Fatto: adesso è acceso “{0}”. Vale da subito, non serve riavviare.", "Done: “{0}” is now on. It applies right away, no restart needed.", Nome(s.Profilo)),
                "", "", "");
        }
    }

    /// <summary>
    /// The three text properties start as empty strings rather than null, and ApreBlocco starts
    /// false.
    /// </summary>
    public class HardwareDetail
    {
        public string Label { get; set; } = "";

        public string Chiave { get; set; } = "";

        public string Value { get; set; } = "";

        public bool ApreBlocco { get; set; }
    }
}
