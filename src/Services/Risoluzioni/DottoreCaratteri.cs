/*
 * Rebuilds the font cache without deleting anything. RicostruisciCache checks the FontCache
 * service and the cache contents through IMondoCaratteri. It then has CuraServizi stop the
 * service, move the cache files into a timestamped folder and restart it, reads the service state
 * again and builds a bilingual report. When files were moved and a RegistroCure is present, it
 * records an entry holding the folder and the file count. Annulla is registered with CuraServizi
 * at construction and later uses that entry to put the files back under the same stop-work-restart
 * cycle. Every outcome of RicostruisciCache passes through Finisci, which keeps it in
 * UltimaRiparazione.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Ricostruzione della cache dei caratteri.
    ///
    /// Il principio è uno solo: il servizio che tiene in uso la cache si
    /// ferma e la si sposta da una parte, poi il servizio si rialza — e se
    /// dopo sta in esecuzione, l'app dice promosso e prova che niente è
    /// stato cancellato.  Da "Cosa è cambiato" la cache di prima torna al
    /// suo posto.
    /// </summary>
    public sealed class DottoreCaratteri
    {
        /// <summary>
        /// Windows service name used for every read and for the stop-work-restart cycle, both in
        /// the repair and in its undo.
        /// </summary>
        public const string ServizioDellaCache = "FontCache";

        /// <summary>
        /// Key written into each ledger entry's Ripristino and used to register Annulla in
        /// CuraServizi.Annullatori. Annulla refuses any entry whose Ripristino differs from it,
        /// compared ordinally.
        /// </summary>
        public const string RipristinoCache = "caratteri-cache";

        private readonly IMondoCaratteri _mondo;
        private readonly CuraServizi _cure;
        /// <summary>
        /// Optional. When null the repair still runs but no entry is recorded, so Voce stays null
        /// and the report offers no undo line.
        /// </summary>
        private readonly RegistroCure? _registro;

        /// <summary>
        /// Parent folder for the timestamped subfolders that receive the moved cache. The short
        /// constructor places it at CureDati's "ripristini" path.
        /// </summary>
        private readonly string _cartellaRipristini;

        public DottoreCaratteri(IMondoCaratteri mondo, CuraServizi cure, RegistroCure? registro)
            : this(mondo, cure, registro, CureDati.Percorso("ripristini"))
        {
        }

        public DottoreCaratteri(IMondoCaratteri mondo, CuraServizi cure, RegistroCure? registro, string cartellaRipristini)
        {
            _mondo = mondo;
            _cure = cure;
            _registro = registro;
            _cartellaRipristini = cartellaRipristini;
            // Wires this instance's Annulla into the shared undo table, under the same key that
            // RicostruisciCache writes into the entry's Ripristino.
            cure.Annullatori[RipristinoCache] = Annulla;
        }

        /// <summary>
        /// Result of the most recent RicostruisciCache call. Finisci sets it on every return path,
        /// including the early ones, so it is null only before the first call.
        /// </summary>
        public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }


        /// <summary>Ferma, sposta la cache, rialza, riconta: e dice nero su bianco che niente è stato cancellato.</summary>
        public EsitoRiparazioneGuaio RicostruisciCache(Action<string>? avanzamento = null)
        {
            var esito = new EsitoRiparazioneGuaio();

            var servizio = _cure.Leggi(ServizioDellaCache);
            // Three conditions stop before anything is touched: the service is absent, CuraServizi
            // lists it as blacklisted, or its start type is Disabled.
            if (!servizio.Esiste || CuraServizi.InListaNera(servizio) || servizio.Avvio == TipoAvvio.Disabilitato)
            {
                // Disabilitato si lascia fermo: altrimenti "aggiusterebbe" un servizio che la macchina non usa.
                esito.NonAvviata = true;
                // Only the absent case has its own message; a blacklisted service gets the same
                // "disabled" text as a disabled one.
                esito.Testo = !servizio.Esiste
                    ? Loc.T("Riparazione non avviata: il servizio della cache dei caratteri non c'è su questo computer. Niente è stato toccato.",
                        "Repair not started: the font cache service isn't on this computer. Nothing was touched.")
                    : Loc.T("Riparazione non avviata: il servizio della cache dei caratteri è disattivato, quindi Windows non la sta usando e non la rifarebbe. Niente è stato toccato.",
                        "Repair not started: the font cache service is disabled, so Windows isn't using the cache and wouldn't rebuild it. Nothing was touched.");
                return Finisci(esito);
            }

            // Only the count is used. A negative count means the folder couldn't be read and zero
            // means an empty cache; both return before the service is stopped.
            var (quanti, _) = _mondo.Cache();
            if (quanti < 0)
            {
                esito.NonAvviata = true;
                esito.Testo = Loc.T("Riparazione non avviata: la cartella della cache dei caratteri non si è potuta leggere. Niente è stato toccato.",
                    "Repair not started: the font cache folder couldn't be read. Nothing was touched.");
                return Finisci(esito);
            }
            if (quanti == 0)
            {
                // An empty cache counts as success, so Finisci doesn't log it as a warning.
                esito.Riuscita = true;
                esito.Testo = Loc.T("La cache dei caratteri è vuota: niente da ricostruire. Niente è stato toccato.",
                    "The font cache is empty: nothing to rebuild. Nothing was touched.");
                return Finisci(esito);
            }

            // Each run gets its own subfolder, named "caratteri-" plus local time as
            // yyyyMMdd-HHmmss with invariant digits, so files from separate repairs stay apart.
            string cartella = Path.Combine(_cartellaRipristini, "caratteri-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
            int spostati = 0;

            // Any exception from the caller's progress callback is swallowed, so it can't abort
            // the repair.
            try { avanzamento?.Invoke(Loc.T("Arresto del servizio dei caratteri e spostamento della cache…", "Stopping the font service and setting the cache aside…")); } catch { }

            // The lambda runs while CuraServizi has the service stopped, and its return value
            // reports whether the work succeeded. spostati is captured, so the moved count
            // outlives the call and is read after it.
            var arresto = _cure.FermaLavoraRiavvia(ServizioDellaCache, () =>
            {
                try
                {
                    spostati = _mondo.MettiDaParte(cartella);
                    return spostati > 0;
                }
                catch (Exception ex)
                {
                    // When MettiDaParte throws, the assignment never completes, so spostati stays
                    // 0 and the report takes the "couldn't be moved" branch.
                    Log.Warn("dottore-caratteri", "messa da parte: " + ex.Message);
                    return false;
                }
            });

            // An entry is recorded only when at least one file moved. Its Dati holds the folder
            // and the count as invariant strings, and Annulla reads "cartella" back from there.
            if (spostati > 0)
            {
                try
                {
                    // A failure in Registra is logged but doesn't fail the repair. The files are
                    // already moved, yet Voce stays null, so no undo line is added.
                    esito.Voce = _registro?.Registra(new VoceCura
                    {
                        Chiave = "caratteri.cache",
                        Cosa = Loc.N(spostati, "Caratteri: cache messa da parte (1 file, non cancellato)", "Caratteri: cache messa da parte ({0} file, non cancellati)",
                            "Fonts: cache set aside (1 file, not deleted)", "Fonts: cache set aside ({0} files, not deleted)"),
                        Ripristino = RipristinoCache,
                        Dati = new Dictionary<string, string>(StringComparer.Ordinal) { ["cartella"] = cartella, ["quanti"] = spostati.ToString(CultureInfo.InvariantCulture) },
                        Riuscita = true,
                    });
                }
                catch (Exception ex) { Log.Warn("dottore-caratteri", "registro: " + ex.Message); }
            }

            // Sempre una rilettura dopo il tentativo.
            var dopo = _cure.Leggi(ServizioDellaCache);
            // Only the Running state counts; any other state of an existing service reads as not
            // running.
            bool ungeribrava = dopo.Esiste && dopo.Stato == StatoServizio.InEsecuzione;

            // Success needs all three: the cycle reported success, files moved, and the service is
            // running now. Example: 40 files moved but the service left stopped gives Riuscita
            // false, while the report still says the cache was set aside.
            esito.Riuscita = arresto.Riuscita && spostati > 0 && ungeribrava;

            var pezzi = new List<string>();
            if (spostati > 0)
            {
                // The folder path is passed as the second format argument, so the user sees where
                // the moved files are.
                pezzi.Add(Loc.N(spostati,
                    "Fatto: cache dei caratteri messa da parte (1 file, non cancellato) in {1}.",
                    "Fatto: cache dei caratteri messa da parte ({0} file, non cancellati) in {1}.",
                    "Done: font cache set aside (1 file, not deleted) in {1}.", "Done: font cache set aside ({0} files, not deleted) in {1}.", cartella));
            }
            else
            {
                pezzi.Add(Loc.T("Non riuscito: i file della cache non si sono potuti spostare (Windows li sta usando). La cache è rimasta com'era.",
                    "Failed: the cache files couldn't be moved (Windows is using them). The cache was left as it was."));
            }
            if (ungeribrava)
            {
                // With files moved, the text explains that Windows rebuilds the cache on demand;
                // otherwise it only confirms that the service runs.
                pezzi.Add(spostati > 0
                    ? Loc.T("Riletto: il servizio dei caratteri è in esecuzione e Windows rifà la cache man mano. I programmi già aperti la usano dopo essere stati chiusi e riaperti; se il difetto resta, un riavvio del computer completa la ricostruzione.",
                        "Checked again: the font service is running and Windows rebuilds the cache as needed. Programs already open use it after being closed and reopened; if the glitch remains, restarting the computer completes the rebuild.")
                    : Loc.T("Riletto: il servizio dei caratteri è in esecuzione.", "Checked again: the font service is running."));
            }
            else
            {
                // CuraServizi's own text, trimmed, is inserted as the reason the service isn't
                // running.
                pezzi.Add(Loc.T("Riletto: il servizio dei caratteri non risulta in esecuzione ({0}) Riparte da solo al prossimo riavvio del computer.",
                    "Checked again: the font service doesn't appear to be running ({0}) It starts by itself at the next restart of the computer.", arresto.Testo.Trim()));
            }
            // The undo hint appears only when an entry was actually recorded.
            if (esito.Voce != null)
                pezzi.Add(Loc.T("Da “Cosa è cambiato” la cache di prima torna al suo posto.",
                    "From “What changed” the previous cache goes back in place."));

            esito.Testo = string.Join(" ", pezzi);
            // After registration, the entry's Esito is set to the full report, so the ledger entry
            // carries the same text the caller sees.
            if (esito.Voce != null)
                esito.Voce.Esito = esito.Testo;

            return Finisci(esito);
        }


        /// <summary>
        /// Undo handler reached through CuraServizi.Annullatori. It moves the set-aside files back
        /// from the folder stored in the entry, again while the service is stopped.
        /// </summary>
        public EsitoCura Annulla(VoceCura voce)
        {
            // Null entries, entries not marked Annullabile and entries of another kind are refused
            // with Rifiutata set. A missing folder, handled below, is a failure but not a refusal.
            if (voce == null || !voce.Annullabile || !string.Equals(voce.Ripristino, RipristinoCache, StringComparison.Ordinal))
                return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };

            // A missing key and a null value both become an empty path, which the next check
            // treats as a missing folder.
            string cartella = voce.Dati.TryGetValue("cartella", out var c) ? c ?? "" : "";
            if (cartella.Length == 0 || !Directory.Exists(cartella))
            {
                return new EsitoCura
                {
                    Riuscita = false,
                    Testo = Loc.T("La cartella con la cache messa da parte non c'è più: niente da ripristinare.",
                        "The folder with the cache set aside is no longer there: nothing to restore."),
                };
            }

            int rimessi = 0;
            var arresto = _cure.FermaLavoraRiavvia(ServizioDellaCache, () =>
            {
                try
                {
                    rimessi = _mondo.Rimetti(cartella);
                    return rimessi > 0;
                }
                catch (Exception ex)
                {
                    Log.Warn("dottore-caratteri", "rimetti: " + ex.Message);
                    return false;
                }
            });

            // A full restore means at least one file came back and MessaDaParte.Restano finds
            // nothing left in the folder. Only then is the entry marked as undone, so a partial
            // restore leaves it unmarked.
            bool riuscita = rimessi > 0 && MessaDaParte.Restano(cartella) == 0;
            if (riuscita) _registro?.SegnaAnnullata(voce.Id);

            // Both texts end with arresto.Testo, the message from the service cycle.
            return new EsitoCura
            {
                Riuscita = riuscita,
                Testo = riuscita
                    ? Loc.N(rimessi, "Cache dei caratteri di prima ripristinata (1 file). {1}", "Cache dei caratteri di prima ripristinata ({0} file). {1}",
                        "Previous font cache restored (1 file). {1}", "Previous font cache restored ({0} files). {1}", arresto.Testo)
                    : Loc.T("Cache dei caratteri non ripristinata del tutto (ripristinati {0} file di quelli messi da parte). {1}",
                        "Font cache not fully restored ({0} of the files set aside were restored). {1}", rimessi, arresto.Testo),
            };
        }

        /// <summary>
        /// Single exit point for RicostruisciCache. It stores the result and logs the text of any
        /// outcome that isn't a success, including the not-started ones.
        /// </summary>
        private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio esito)
        {
            UltimaRiparazione = esito;
            if (!esito.Riuscita) Log.Warn("dottore-caratteri", esito.Testo);
            return esito;
        }
    }
}
