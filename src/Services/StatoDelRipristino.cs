/*
 * Measures the state of Windows System Protection (restore points) for the Windows drive and turns
 * that measurement into localized verdicts and messages. MisuraLeggera reads only the registry and
 * policy probes. Misura adds the restore point list, the shadow storage reserved on the volume and
 * the free space. Each probe sits in its own try/catch, so one failure leaves only its own field
 * unfilled. Giudica checks conditions in a fixed priority order and adds short texts, Blocco keeps
 * only the blocking verdicts, and PercheNonCreato explains a failed creation from the same
 * measurement plus a return code. UltimoVerdetto is shared static state that Pubblica sets and
 * DimenticaIlVerdetto clears, and SondaMisura, when set, replaces the real probes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    public static class StatoDelRipristino
    {
        /// <summary>
        /// Age threshold in whole calendar days used by GiudicaSenzaBrevi: a newest point 31 days
        /// old gives "vecchio", while 30 days still gives "ok".
        /// </summary>
        public const int GiorniPuntoVecchio = 30;
        /// <summary>
        /// 1 GiB (2^30 bytes). PercheNonCreato reports low space when the measured free space is
        /// below this, even if the return code says something else.
        /// </summary>
        public const ulong SpazioLiberoMinimo = 1073741824UL;
        /// <summary>
        /// Registry key under HKLM whose values list the volumes with protection turned on.
        /// LeggiProtezione collects its string and multi-string values as lines.
        /// </summary>
        private const string ChiaveVolumiProtetti = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SPP\\Clients";
        /// <summary>
        /// Matches a drive letter in parentheses followed by an encoded colon, with the letter in
        /// group 1, so a line ending in "(d%3A)" yields "D:" in DischiDaiVolumi.
        /// </summary>
        private const string SchemaDisco = "\\(([A-Za-z])%3A\\)";

        /// <summary>
        /// Fills the buffer with the volume GUID path for a mount point such as "C:\" and returns
        /// false on failure. GuidDelVolume adds the trailing backslash this call needs.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeNameForVolumeMountPoint", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPoint(string punto, StringBuilder nome, int lunghezza);

        /// <summary>
        /// Builds the full verdict with GiudicaSenzaBrevi, then adds a short title and a short
        /// phrase for the "spenta", "servizio", "zero" and "vecchio" states. Every other state gets
        /// two empty strings, so callers can test Breve for emptiness.
        /// </summary>
        public static VerdettoRipristino Giudica(MisuraRipristino m, DateTime adesso)
        {
            VerdettoRipristino verdetto = GiudicaSenzaBrevi(m, adesso);
            // Recomputed here because m may still be null in this method: the inner method only
            // replaces null on its own copy of the reference.
            string disco = string.IsNullOrWhiteSpace(m?.Disco) ? "C:" : m.Disco;
            (string titoloBreve, string breve) = verdetto.Stato switch
            {
                "spenta" => (Loc.T("Protezione sistema spenta", "System Protection off"),
                             Loc.T("la Protezione sistema è spenta su {0}", "System Protection is off on {0}", disco)),
                "servizio" => (Loc.T("Copie shadow disattivate", "Shadow copies disabled"),
                               Loc.T("il servizio Copia shadow del volume è disattivato", "the Volume Shadow Copy service is disabled")),
                "zero" => (Loc.T("Nessun punto di ripristino", "No restore point"),
                           Loc.T("nessun punto di ripristino", "no restore point")),
                "vecchio" => (Loc.T("Punto di ripristino vecchio", "Old restore point"),
                              Loc.N(GiorniPuntoVecchio,
                                  "il punto di ripristino più recente ha più di 1 giorno",
                                  "il punto di ripristino più recente ha più di {0} giorni",
                                  "the most recent restore point is over 1 day old",
                                  "the most recent restore point is over {0} days old")),
                _ => ("", "")
            };
            verdetto.TitoloBreve = titoloBreve;
            verdetto.Breve = breve;
            return verdetto;
        }

        /// <summary>
        /// Checks conditions in this order and returns at the first match: policy, managed PC that
        /// isn't ready, protection off, service disabled, list unreadable, no points, newest point
        /// too old, ok. Reordering changes which message wins when several conditions hold at once.
        /// </summary>
        private static VerdettoRipristino GiudicaSenzaBrevi(MisuraRipristino m, DateTime adesso)
        {
            // A null measurement behaves like one where nothing was read, and it ends up in
            // "nonletto" unless an earlier check matches.
            m ??= new MisuraRipristino();
            string disco = string.IsNullOrWhiteSpace(m.Disco) ? "C:" : m.Disco;
            string titolo = Loc.T("Punti di ripristino", "Restore points");

            // The policy check comes first and leaves SiPuoCreare at its default, so no creation
            // action is offered whatever else the measurement says.
            if (m.Criterio.GetValueOrDefault())
            {
                return new VerdettoRipristino
                {
                    Stato = "criterio",
                    Livello = "nd",
                    Titolo = titolo,
                    Esito = Loc.T("I punti di ripristino sono disattivati da un criterio di questo computer.",
                                  "Restore points are turned off by a policy on this computer."),
                    Perche = Loc.T("È un'impostazione aziendale o dell'amministratore: da qui non si cambia. Se servono, va chiesto a chi gestisce il computer.",
                                   "It's a company or administrator setting: it isn't changed from here. If they're needed, ask whoever manages the computer.")
                };
            }

            bool protezioneSpenta = m.Protezione == RestorePointService.StatoProtezione.Spenta;
            bool nonPronta = protezioneSpenta || m.ServizioDisattivato.GetValueOrDefault();
            // The managed-PC check applies only when something is not ready. A managed PC with
            // protection on and the service enabled falls through to the normal states below.
            if (nonPronta && m.PcGestito.GetValueOrDefault())
            {
                return new VerdettoRipristino
                {
                    Stato = "gestito",
                    Livello = "nd",
                    Titolo = titolo,
                    Esito = protezioneSpenta
                        ? Loc.T("La Protezione sistema è spenta su {0}, e questo computer è gestito da un'organizzazione.",
                                "System Protection is off on {0}, and this computer is managed by an organization.", disco)
                        : Loc.T("Il servizio Copia shadow del volume è disattivato, e questo computer è gestito da un'organizzazione.",
                                "The Volume Shadow Copy service is disabled, and this computer is managed by an organization."),
                    Perche = Loc.T("Su un computer gestito questa impostazione la decide chi lo gestisce: BraleTra non la cambia. Se servono i punti di ripristino, va chiesto a chi lo gestisce.",
                                   "On a managed computer this setting is decided by whoever manages it: BraleTra doesn't change it. If restore points are needed, ask whoever manages it.")
                };
            }

            // Perche depends on whether the list was read and had points. For example, 3 listed
            // points give the plural text saying 3 earlier points are still listed.
            if (protezioneSpenta)
            {
                return new VerdettoRipristino
                {
                    Stato = "spenta",
                    Livello = "verifica",
                    Titolo = titolo,
                    SiPuoCreare = true,
                    Esito = Loc.T("La Protezione sistema è spenta su {0}.", "System Protection is off on {0}.", disco),
                    Perche = m.LetturaRiuscita && m.Punti > 0
                        ? Loc.N(m.Punti,
                            "Windows non crea punti nuovi finché è spenta: per quello che si installa da adesso non c'è un punto a cui tornare. In elenco resta 1 punto di prima.",
                            "Windows non crea punti nuovi finché è spenta: per quello che si installa da adesso non c'è un punto a cui tornare. In elenco restano {0} punti di prima.",
                            "Windows creates no new points while it's off: what gets installed from now on has no point to go back to. 1 earlier point is still listed.",
                            "Windows creates no new points while it's off: what gets installed from now on has no point to go back to. {0} earlier points are still listed.")
                        : Loc.T("Senza, Windows non tiene punti a cui tornare se un aggiornamento o un programma crea problemi. Su molti computer è spenta di serie: accenderla richiede un minuto.",
                                "Without it, Windows keeps no points to go back to if an update or a program causes problems. Many computers have it off by default: turning it on takes a minute."),
                    Azione = Loc.T("Accendi la protezione", "Turn protection on")
                };
            }

            if (m.ServizioDisattivato.GetValueOrDefault())
            {
                return new VerdettoRipristino
                {
                    Stato = "servizio",
                    Livello = "verifica",
                    Titolo = titolo,
                    SiPuoCreare = true,
                    Esito = Loc.T("Il servizio Copia shadow del volume è disattivato.", "The Volume Shadow Copy service is disabled."),
                    Perche = Loc.T("Senza, Windows non crea punti di ripristino e non può tornare a quelli che ci sono. Creando un punto, BraleTra lo riporta ad avvio manuale: parte solo quando serve.",
                                   "Without it, Windows creates no restore points and can't go back to the existing ones. When a point is created, BraleTra sets it back to manual start: it runs only when needed."),
                    Azione = Loc.T("Crea un punto di ripristino", "Create a restore point")
                };
            }

            // An unreadable list gets level "nd" instead of "zero", so a failed read is never
            // reported as having no points.
            if (!m.LetturaRiuscita)
            {
                return new VerdettoRipristino
                {
                    Stato = "nonletto",
                    Livello = "nd",
                    Titolo = titolo,
                    SiPuoCreare = true,
                    Esito = Loc.T("L'elenco dei punti di ripristino non si è potuto leggere.", "The list of restore points couldn't be read."),
                    Perche = Loc.T("Non vuol dire che non ce ne siano.", "It doesn't mean there are none.")
                };
            }

            // Only reached with a successful read, so a count of 0 here really means no points.
            if (m.Punti <= 0)
            {
                return new VerdettoRipristino
                {
                    Stato = "zero",
                    Livello = "verifica",
                    Titolo = titolo,
                    SiPuoCreare = true,
                    Esito = Loc.T("Nessun punto di ripristino.", "No restore points."),
                    Perche = m.Protezione == RestorePointService.StatoProtezione.Attiva
                        ? Loc.T("La Protezione sistema è accesa su {0}, ma non c'è ancora nessun punto a cui tornare se qualcosa non va: crearne uno richiede un minuto.",
                                "System Protection is on for {0}, but there's no point to go back to yet if something goes wrong: creating one takes a minute.", disco)
                        : Loc.T("Non c'è niente a cui tornare se qualcosa non va: crearne uno richiede un minuto.",
                                "There's nothing to go back to if something goes wrong: creating one takes a minute."),
                    Azione = Loc.T("Crea un punto di ripristino", "Create a restore point")
                };
            }

            // Counts calendar days and ignores the time of day, clamping at 0 so a point dated
            // after adesso counts as today. For example, adesso at 08:00 on the 10th and a point
            // at 23:00 on the 9th gives 1 day, which reads "yesterday".
            int? giorni = m.Ultimo.HasValue
                ? Math.Max(0, (adesso.Date - m.Ultimo.Value.Date).Days)
                : (int?)null;

            // Singular and plural texts are picked by hand here. The age sentence is appended only
            // when the newest point's date is known.
            string esito = m.Punti == 1
                ? Loc.T("Un punto disponibile.", "One restore point available.")
                : Loc.T("{0} punti disponibili.", "{0} restore points available.", m.Punti);
            if (giorni.HasValue)
            {
                esito += giorni.Value <= 0
                    ? Loc.T(" Il più recente è di oggi.", " The most recent one is from today.")
                    : giorni.Value == 1
                        ? Loc.T(" Il più recente è di ieri.", " The most recent one is from yesterday.")
                        : Loc.T(" Il più recente è di {0} giorni fa.", " The most recent one is {0} days old.", giorni.Value);
            }

            // Strictly greater than the threshold. With no date known the check is skipped and the
            // points count as ok.
            if (giorni.HasValue && giorni.Value > GiorniPuntoVecchio)
            {
                return new VerdettoRipristino
                {
                    Stato = "vecchio",
                    Livello = "verifica",
                    Titolo = titolo,
                    SiPuoCreare = true,
                    Esito = esito,
                    Perche = Loc.T("Tornare a un punto così vecchio toglierebbe i programmi, i driver e gli aggiornamenti installati da allora (i file personali non vengono toccati): conviene crearne uno nuovo.",
                                   "Going back to such an old point would remove the programs, drivers, and updates installed since then (personal files aren't touched). It's better to create a new one."),
                    Azione = Loc.T("Crea un punto di ripristino", "Create a restore point")
                };
            }

            return new VerdettoRipristino
            {
                Stato = "ok",
                Livello = "ok",
                Titolo = titolo,
                SiPuoCreare = true,
                Esito = esito,
                Perche = Loc.T("È la rete di sicurezza: permette di tornare a com’era il computer prima di un problema.",
                               "It's the safety net: it lets you take the computer back to how it was before a problem.")
            };
        }

        /// <summary>
        /// Turns a return code into a small system error number by reading the low 32 bits as
        /// unsigned. A code with 0x8007 in its top half gives its low 16 bits; any other value
        /// above 0xFFFF gives -1; smaller values pass unchanged. For example, -2147024784 is
        /// 0x80070070 as 32 bits and becomes 112.
        /// </summary>
        public static int CodiceDiSistema(long codice)
        {
            uint valore = (uint)codice;
            if ((valore & 0xFFFF0000u) == 0x80070000u)
            {
                return (int)(valore & 0xFFFFu);
            }
            if (valore > 0xFFFFu)
            {
                return -1;
            }
            return (int)valore;
        }

        /// <summary>
        /// Explains why creating a point failed, checking the same conditions in the same order as
        /// GiudicaSenzaBrevi, then space, then specific error numbers. It returns an empty string
        /// when the code is 0 and no condition holds.
        /// </summary>
        public static string PercheNonCreato(MisuraRipristino m, long codice)
        {
            m ??= new MisuraRipristino();
            string disco = string.IsNullOrWhiteSpace(m.Disco) ? "C:" : m.Disco;
            // A zero code skips the conversion and means no error number, so only the measurement
            // can pick a message.
            int errore = codice == 0L ? 0 : CodiceDiSistema(codice);

            if (m.Criterio.GetValueOrDefault())
            {
                return Loc.T("I punti di ripristino sono disattivati da un criterio di questo computer: lo decide chi lo gestisce.",
                             "Restore points are turned off by a policy on this computer: whoever manages it decides.");
            }

            bool protezioneSpenta = m.Protezione == RestorePointService.StatoProtezione.Spenta;
            // Error number 1058 counts as a disabled service even when the measurement didn't say
            // so.
            bool servizioDisattivato = m.ServizioDisattivato.GetValueOrDefault() || errore == 1058;
            if ((protezioneSpenta || servizioDisattivato) && m.PcGestito.GetValueOrDefault())
            {
                return Loc.T("Su questo computer gestito da un'organizzazione la Protezione sistema non è pronta, e BraleTra non cambia le impostazioni decise da chi lo gestisce.",
                             "On this computer managed by an organization System Protection isn't ready, and BraleTra doesn't change settings decided by whoever manages it.");
            }
            if (protezioneSpenta)
            {
                return Loc.T("La Protezione sistema è spenta su {0}: senza, Windows non tiene punti.",
                             "System Protection is off on {0}: without it, Windows keeps no points.", disco);
            }
            if (servizioDisattivato)
            {
                return Loc.T("Il servizio Copia shadow del volume è disattivato e non si è potuto riportare ad avvio manuale.",
                             "The Volume Shadow Copy service is disabled and couldn't be set back to manual start.");
            }

            // Reached either through error 112 or through measured free space below 1 GiB. For
            // example, 800 MB free with code 0 still gives the low-space text with the formatted
            // amount. Code 112 with unknown free space gives the text without an amount.
            if (errore == 112 || (m.Libero.HasValue && m.Libero.Value < SpazioLiberoMinimo))
            {
                if (!m.Libero.HasValue)
                {
                    return Loc.T("Su {0} non c'è abbastanza spazio libero per il punto. Libera spazio e riprova.",
                                 "There isn't enough free space on {0} for the point. Free up space and try again.", disco);
                }
                return Loc.T("Su {0} restano {1} liberi: Windows non ha spazio per il punto. Libera spazio e riprova.",
                             "Only {1} free on {0}: Windows has no room for the point. Free up space and try again.",
                             disco, CleanupService.FormatBytes((long)m.Libero.Value, null));
            }

            // Only the numbers 10, 1460 and 80 have their own messages. Other non-zero codes fall
            // to the generic text that shows the code.
            switch (errore)
            {
                case 10:
                    return Loc.T("Windows è in modalità provvisoria: lì i punti di ripristino non si creano.",
                                 "Windows is in safe mode: restore points aren't created there.");
                case 1460:
                    return Loc.T("Windows non ha finito in tempo: di solito le copie shadow sono occupate da un backup in corso. Riprova fra qualche minuto.",
                                 "Windows didn't finish in time: usually the shadow copies are busy with a backup in progress. Try again in a few minutes.");
                case 80:
                    return Loc.T("Windows sta già creando un altro punto di ripristino. Riprova fra qualche minuto.",
                                 "Windows is already creating another restore point. Try again in a few minutes.");
                default:
                    if (codice == 0L)
                    {
                        return "";
                    }
                    // Codes whose low 32 bits exceed 0xFFFF are shown as "0x" plus eight uppercase
                    // hex digits; smaller ones are shown in decimal, so 5 prints as "5".
                    string testoCodice = (uint)codice > 0xFFFFu ? "0x" + ((uint)codice).ToString("X8") : codice.ToString();
                    return Loc.T("Windows ha risposto col codice {0}.", "Windows answered with code {0}.", testoCodice);
            }
        }

        /// <summary>
        /// Converts the protected-volume lines into drive names. A line with the encoded letter
        /// gives that letter. Otherwise a line containing the Windows volume GUID, compared
        /// case-insensitively, gives discoDiWindows. Lines matching neither are ignored. Duplicates
        /// are dropped and the order of first appearance is kept.
        /// </summary>
        public static List<string> DischiDaiVolumi(IEnumerable<string> righe, string guidDelDiscoDiWindows, string discoDiWindows)
        {
            var dischi = new List<string>();
            foreach (string riga in righe ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(riga))
                {
                    continue;
                }
                Match lettera = Regex.Match(riga, SchemaDisco);
                string disco = "";
                if (lettera.Success)
                {
                    disco = lettera.Groups[1].Value.ToUpperInvariant() + ":";
                }
                else if (!string.IsNullOrEmpty(guidDelDiscoDiWindows) &&
                         riga.IndexOf(guidDelDiscoDiWindows, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    disco = discoDiWindows;
                }
                if (disco.Length > 0 && !dischi.Contains(disco))
                {
                    dischi.Add(disco);
                }
            }
            return dischi;
        }

        /// <summary>
        /// Decides the protection state of the Windows drive. An unread key gives NonSiSa, and the
        /// Windows drive among the protected ones gives Attiva. protetti must not be null.
        /// </summary>
        public static RestorePointService.StatoProtezione ProtezioneDelDisco(bool chiaveLetta, IList<string> righe, List<string> protetti, string discoDiWindows)
        {
            if (!chiaveLetta)
            {
                return RestorePointService.StatoProtezione.NonSiSa;
            }
            if (protetti.Contains(discoDiWindows, StringComparer.OrdinalIgnoreCase))
            {
                return RestorePointService.StatoProtezione.Attiva;
            }
            // Counts lines that didn't yield a letter. Lines that matched the Windows GUID already
            // returned Attiva above, so the lines counted here belong to no known drive.
            int senzaLettera = (righe ?? new List<string>())
                .Count(r => !string.IsNullOrWhiteSpace(r) && !Regex.IsMatch(r, SchemaDisco));
            // With no such lines, or with other drives protected, the Windows drive is reported
            // off. For example, an empty key or one listing only "(D%3A)" gives Spenta.
            // Unidentified lines with no protected drive stay NonSiSa because one of them could be
            // the Windows drive.
            if (senzaLettera <= 0 || protetti.Count != 0)
            {
                return RestorePointService.StatoProtezione.Spenta;
            }
            return RestorePointService.StatoProtezione.NonSiSa;
        }

        /// <summary>
        /// When set, Misura returns its result unchanged and MisuraLeggera returns it with
        /// LetturaRiuscita set to false. The real probes are skipped in both cases.
        /// </summary>
        internal static Func<MisuraRipristino> SondaMisura { get; set; }

        /// <summary>
        /// Quick measurement with registry and policy probes only: it reads no point list, no
        /// shadow storage and no free space. Misura builds on it.
        /// </summary>
        public static MisuraRipristino MisuraLeggera()
        {
            if (SondaMisura != null)
            {
                MisuraRipristino finta = SondaMisura();
                // The object returned by the probe is itself modified here, and a light
                // measurement is always reported as not having read the list.
                finta.LetturaRiuscita = false;
                return finta;
            }

            var misura = new MisuraRipristino { Disco = DiscoDiWindows() };
            try
            {
                misura.Criterio = RestorePointService.CriterioSpento();
            }
            catch
            {
            }
            try
            {
                bool? ricordato = PcGestito.Ricordato();
                // A non-null remembered value is used as is. Only when it is null is the current
                // state checked with Adesso.
                misura.PcGestito = ricordato.HasValue ? ricordato : PcGestito.Adesso();
            }
            catch
            {
            }
            try
            {
                (misura.Protezione, misura.DischiProtetti) = LeggiProtezione(misura.Disco);
            }
            catch
            {
            }
            try
            {
                misura.ServizioDisattivato = ServiziDisattivati();
            }
            catch
            {
            }
            return misura;
        }

        /// <summary>
        /// Returns the verdict only for the policy, managed, protection-off and service-disabled
        /// states, and null for every other state, including "zero" and "vecchio".
        /// </summary>
        public static VerdettoRipristino Blocco(MisuraRipristino m, DateTime adesso)
        {
            VerdettoRipristino verdetto = Giudica(m, adesso);
            bool blocca = verdetto.Stato is "criterio" or "gestito" or "spenta" or "servizio";
            return blocca ? verdetto : null;
        }

        /// <summary>
        /// Full measurement: the light probes, then the point list, shadow storage and free space.
        /// A probe result replaces the whole measurement.
        /// </summary>
        public static MisuraRipristino Misura()
        {
            if (SondaMisura != null)
            {
                return SondaMisura();
            }

            MisuraRipristino misura = MisuraLeggera();
            // Under a policy the point list is not read, so LetturaRiuscita is not set here, and
            // Giudica returns "criterio" before looking at it.
            if (!misura.Criterio.GetValueOrDefault())
            {
                try
                {
                    RestorePointService.EsitoPunti esito = new RestorePointService().LeggiPunti();
                    misura.LetturaRiuscita = esito.LetturaRiuscita;
                    misura.Punti = esito.Punti.Count;
                    misura.Ultimo = esito.Punti.Count > 0
                        ? esito.Punti.Max(p => p.CreationTime)
                        : (DateTime?)null;
                }
                catch
                {
                }
            }
            try
            {
                (misura.RiservatoUsato, misura.RiservatoMassimo) = SpazioRiservato(misura.Disco);
            }
            catch
            {
            }
            try
            {
                // DriveInfo accepts the two-character form such as "C:". The long result is cast
                // to ulong for the comparison with SpazioLiberoMinimo.
                misura.Libero = (ulong)new DriveInfo(misura.Disco).AvailableFreeSpace;
            }
            catch
            {
            }
            // Points existing while the registry gave no answer are taken as proof that protection
            // is on. The drive is then put first in DischiProtetti unless it is already listed.
            if (misura.LetturaRiuscita && misura.Punti > 0 &&
                misura.Protezione == RestorePointService.StatoProtezione.NonSiSa)
            {
                misura.Protezione = RestorePointService.StatoProtezione.Attiva;
                if (!misura.DischiProtetti.Contains(misura.Disco))
                {
                    misura.DischiProtetti.Insert(0, misura.Disco);
                }
            }
            return misura;
        }

        /// <summary>
        /// Measures, judges with local time and publishes the verdict in one step.
        /// </summary>
        public static VerdettoRipristino Adesso()
        {
            return Pubblica(Giudica(Misura(), DateTime.Now));
        }

        /// <summary>
        /// Last published non-null verdict, shared by every caller of this class.
        /// </summary>
        public static VerdettoRipristino UltimoVerdetto { get; private set; }

        /// <summary>
        /// A null verdict leaves the previous one in place. The argument is returned either way, so
        /// the call can wrap an expression.
        /// </summary>
        public static VerdettoRipristino Pubblica(VerdettoRipristino v)
        {
            if (v != null)
            {
                UltimoVerdetto = v;
            }
            return v;
        }

        internal static void DimenticaIlVerdetto()
        {
            UltimoVerdetto = null;
        }

        /// <summary>
        /// Keeps the first two characters in upper case, so a system path like "c:\Windows" gives
        /// "C:". Anything shorter than two characters falls back to "C:".
        /// </summary>
        public static string DiscoDiWindows()
        {
            string sistema = RestorePointService.DiscoDiSistema();
            if (sistema.Length < 2)
            {
                return "C:";
            }
            return sistema.Substring(0, 2).ToUpperInvariant();
        }

        /// <summary>
        /// Opens the key read-only. A missing key gives NonSiSa with an empty list, and values that
        /// are neither string nor string array are skipped.
        /// </summary>
        internal static (RestorePointService.StatoProtezione, List<string>) LeggiProtezione(string disco)
        {
            using RegistryKey chiave = Registry.LocalMachine.OpenSubKey(ChiaveVolumiProtetti, false);
            if (chiave == null)
            {
                return (RestorePointService.StatoProtezione.NonSiSa, new List<string>());
            }

            var righe = new List<string>();
            foreach (string nome in chiave.GetValueNames())
            {
                object valore = chiave.GetValue(nome);
                if (valore is string[] multiple)
                {
                    righe.AddRange(multiple);
                }
                else if (valore is string singola)
                {
                    righe.Add(singola);
                }
            }

            string guid = GuidDelVolume(disco);
            List<string> protetti = DischiDaiVolumi(righe, guid, disco);
            // Passes true because reaching this line means the key was opened.
            return (ProtezioneDelDisco(true, righe, protetti, disco), protetti);
        }

        /// <summary>
        /// Returns the volume GUID with its braces, or an empty string when the call fails, throws,
        /// or returns a name without a brace pair. For a name of the form "\\?\Volume{…}\" only the
        /// part from "{" to "}" is kept.
        /// </summary>
        private static string GuidDelVolume(string disco)
        {
            try
            {
                var nome = new StringBuilder(64);
                // Trims trailing backslashes and adds exactly one, so "C:" and "C:\" both become
                // "C:\".
                if (!GetVolumeNameForVolumeMountPoint(disco.TrimEnd('\\') + "\\", nome, nome.Capacity))
                {
                    return "";
                }
                string volume = nome.ToString();
                int inizio = volume.IndexOf('{');
                int fine = volume.IndexOf('}');
                return inizio >= 0 && fine > inizio ? volume.Substring(inizio, fine - inizio + 1) : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reads the integer Start value of the VSS and swprv service keys. A value of 4 on either
        /// returns true at once, so swprv is not read when VSS already has 4. The result is null
        /// when neither key gives an integer and false otherwise.
        /// </summary>
        internal static bool? ServiziDisattivati()
        {
            bool letto = false;
            foreach (string servizio in new[] { "VSS", "swprv" })
            {
                using RegistryKey chiave = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + servizio, false);
                if (chiave?.GetValue("Start") is int avvio)
                {
                    letto = true;
                    if (avvio == 4)
                    {
                        return true;
                    }
                }
            }
            if (!letto)
            {
                return null;
            }
            return false;
        }

        /// <summary>
        /// Sums UsedSpace and MaxSpace over every local WMI Win32_ShadowStorage row whose Volume
        /// contains this drive's GUID. Without a GUID it returns zeros without querying WMI.
        /// </summary>
        internal static (ulong, ulong) SpazioRiservato(string disco)
        {
            string guid = GuidDelVolume(disco);
            if (guid.Length == 0)
            {
                return (0ul, 0ul);
            }

            ulong usato = 0ul;
            ulong massimo = 0ul;
            using var cercatore = new ManagementObjectSearcher("\\\\.\\root\\cimv2", "SELECT Volume, UsedSpace, MaxSpace FROM Win32_ShadowStorage");
            foreach (ManagementObject spazio in cercatore.Get())
            {
                if ((spazio["Volume"] as string ?? "").Contains(guid, StringComparison.OrdinalIgnoreCase))
                {
                    usato += Convert.ToUInt64(spazio["UsedSpace"]);
                    massimo += Convert.ToUInt64(spazio["MaxSpace"]);
                }
            }
            return (usato, massimo);
        }

        /// <summary>
        /// Returns an empty string when nothing is known about the reserved space, because a zero
        /// maximum means either no GUID or no matching storage row.
        /// </summary>
        public static string RigaDelloSpazio(MisuraRipristino m)
        {
            if (m == null || m.RiservatoMassimo == 0ul)
            {
                return "";
            }
            return Loc.T("I punti usano {1} dei {2} che Windows riserva su {0}. Quando lo spazio riservato si riempie, Windows cancella da solo i punti più vecchi.",
                         "The points use {1} of the {2} Windows reserves on {0}. When the reserved space fills up, Windows deletes the oldest points by itself.",
                         m.Disco,
                         CleanupService.FormatBytes((long)m.RiservatoUsato, null),
                         CleanupService.FormatBytes((long)m.RiservatoMassimo, null));
        }

        /// <summary>
        /// Works on a copy, so the measurement's own list is not changed. The Windows drive is put
        /// first when protection is Attiva but the drive isn't listed. An empty result gives the
        /// drive name, or "C:" for a null measurement.
        /// </summary>
        public static string DischiInParole(MisuraRipristino m)
        {
            List<string> dischi = (m?.DischiProtetti ?? new List<string>()).ToList();
            if (m != null && !dischi.Contains(m.Disco) && m.Protezione == RestorePointService.StatoProtezione.Attiva)
            {
                dischi.Insert(0, m.Disco);
            }
            if (dischi.Count == 0)
            {
                return m?.Disco ?? "C:";
            }
            return ConLaE(dischi);
        }

        /// <summary>
        /// Joins the non-blank names with commas and puts a localized "and" before the last one, so
        /// ["C:", "D:", "E:"] becomes "C:, D: and E:" in English. Null or all blank gives an empty
        /// string.
        /// </summary>
        public static string ConLaE(IList<string> nomi)
        {
            List<string> validi = (nomi ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (validi.Count == 0)
            {
                return "";
            }
            if (validi.Count == 1)
            {
                return validi[0];
            }
            return string.Join(", ", validi.Take(validi.Count - 1)) + Loc.T(" e ", " and ") + validi[validi.Count - 1];
        }
    }

    /// <summary>
    /// Positional record struct: its five parameters become init-only properties, and it compares
    /// by value.
    /// </summary>
    public readonly record struct StatoDelRipristinoPerIlCoach(
        bool ProtezioneAccesa,
        string Impedimento,
        bool ChiedeConferma,
        bool Creando,
        bool Creato);
}
