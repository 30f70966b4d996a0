using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services
{
    /// <summary>
    /// Le voci di disinstallazione rimaste: programmi tolti a metà, la cui voce nell'elenco
    /// dei programmi punta a un disinstallatore che non c'è più.
    ///
    /// Una voce conta come rimasta solo se il disco del disinstallatore c'è, il
    /// disinstallatore no, e la cartella d'installazione, se detta, manca anche lei.
    /// Non si toccano le app web, le voci di Windows, i componenti di BraleTra, le righe che
    /// non sono dell'elenco dei programmi e i disinstallatori via msiexec.
    ///
    /// Prima di togliere una voce se ne fa una copia; ogni cura è una riga nel registro delle
    /// cure e si annulla rimettendo la copia.
    /// </summary>
    public sealed class VociRimaste
    {
        /// <summary>Il tipo di ripristino registrato con ogni cura: l'annullatore sta sotto
        /// questa chiave.</summary>
        public const string Ripristino = "voce-rimasta";

        /// <summary>La chiave del registro delle cure per questa cura.</summary>
        public const string ChiaveCura = "programmi.voce-rimasta";

        private readonly IMondoVociRimaste _mondo;
        private readonly RegistroCure _registro;
        private readonly string _cartellaCopie;

        public VociRimaste(RegistroCure registro)
            : this(new MondoVociRimasteVero(), registro, CureDati.Percorso(Path.Combine("ripristini", "voci-rimaste"))) { }

        public VociRimaste(IMondoVociRimaste mondo, RegistroCure registro, string cartellaCopie)
        {
            _mondo = mondo;
            _registro = registro;
            _cartellaCopie = cartellaCopie;
        }

        /// <summary>Mette Annulla tra gli annullatori, sotto la chiave Ripristino.</summary>
        public void CollegaAnnulla(CuraServizi cure)
        {
            // Assigning by key replaces any undo handler already registered under the same type.
            cure.Annullatori[Ripristino] = Annulla;
        }

        /// <summary>
        /// Le voci rimaste, in ordine di nome. Se l'elenco dei programmi non si legge, nessuna.
        /// </summary>
        public List<VoceRimasta> Trova()
        {
            List<InstalledProgram> programmi;
            // A null list from the source counts as empty; an exception gives an empty result and
            // a warning, never an error.
            try { programmi = _mondo.Programmi() ?? new List<InstalledProgram>(); }
            catch (Exception ex)
            {
                Log.Warn("voci-rimaste", "lettura dei programmi: " + ex.Message);
                return new List<VoceRimasta>();
            }
            return programmi
                .Select(Giudica)
                .Where(v => v != null)
                .Select(v => v!)
                .OrderBy(v => v.Nome, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>Il giudizio su una riga: la voce rimasta, o null se non si tocca.</summary>
        public VoceRimasta? Giudica(InstalledProgram p)
        {
            if (p == null || p.EWebApp || p.EDiWindows || string.IsNullOrWhiteSpace(p.RegistryKey)) return null;
            if (ComponentiDiBraleTra.EUnComponente(p.Name, p.Publisher)) return null;     // BraleTra e i suoi amici
            // Solo le righe dell'elenco dei programmi.
            if (!BraleTra.Helpers.SafetyGuard.EUnaVoceDellElencoProgrammi(p.RegistryKey)) return null;

            string eseguibile = EseguibileDellaRiga(p.UninstallCommand);
            if (eseguibile.Length == 0) return null;                                  // nessun eseguibile da dire assente
            // L'installer di sistema non dice nulla del programma.
            if (Path.GetFileName(eseguibile).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)) return null;
            string radice;
            // GetPathRoot can throw on malformed paths; such a row is simply not judged.
            try { radice = Path.GetPathRoot(eseguibile) ?? ""; }
            catch { return null; }
            // With no root, or a drive that is absent (an unplugged disk, for instance), a missing
            // uninstaller proves nothing, so the entry is left alone.
            if (radice.Length == 0 || !_mondo.CartellaEsiste(radice)) return null;    // il disco non c'è: niente prova
            if (_mondo.FileEsiste(eseguibile)) return null;                           // l'eseguibile c'è: voce viva

            // La cartella in cui si diceva installato, se il registro la dice, deve mancare
            // anche lei: se c'è, il programma è ancora lì.
            string lavoro = (p.InstallLocation ?? "").Trim().Trim('"');
            // Quotes are trimmed because some entries store the folder quoted; an empty value
            // skips this check and lets the entry count as leftover.
            if (lavoro.Length > 0 && _mondo.CartellaEsiste(lavoro)) return null;

            return new VoceRimasta
            {
                Nome = p.Name,
                Produttore = p.Publisher ?? "",
                Sottochiave = p.RegistryKey,
                DellUtente = p.FromCurrentUser,
                Disinstallatore = eseguibile
            };
        }

        /// <summary>L'eseguibile promesso da una riga di disinstallazione: tra virgolette o fino
        /// al primo .exe, altrimenti ciò che ne legge UninstallerService.</summary>
        public static string EseguibileDellaRiga(string? riga)
        {
            // Environment variables are expanded first so paths such as %ProgramFiles% can be
            // checked on disk.
            string s = Environment.ExpandEnvironmentVariables((riga ?? "").Trim());
            if (s.Length == 0) return "";
            if (s.StartsWith("\""))
            {
                // The closing quote is searched from position 1; with no closing quote, everything
                // after the opening one is taken.
                int fine = s.IndexOf('"', 1);
                return (fine > 1 ? s.Substring(1, fine - 1) : s.Substring(1)).Trim();
            }
            int exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe > 0) return s.Substring(0, exe + 4).Trim();
            return UninstallerService.ParseUninstallCommand(s).Item1.Trim();
        }

        /// <summary>
        /// Tolta: prima la copia della chiave, poi la chiave stessa, con la controprova che
        /// non ci sia più.
        /// </summary>
        public EsitoCura Togli(VoceRimasta voce)
        {
            if (voce == null) return new EsitoCura { Rifiutata = true, Testo = Loc.T("Niente da togliere.", "Nothing to remove.") };

            // Si rigiudica la voce sui valori correnti: se non è più una voce rimasta, non si
            // tocca nulla.
            VoceRimasta? attuale = null;
            try
            {
                // The entry is judged again on fresh values, matched by subkey (case-insensitive)
                // and by user or machine hive, so a list read earlier cannot cause the removal of
                // a key that has since changed or become live again.
                attuale = _mondo.Programmi()
                    .Where(p => string.Equals(p.RegistryKey, voce.Sottochiave, StringComparison.OrdinalIgnoreCase)
                                && p.FromCurrentUser == voce.DellUtente)
                    .Select(Giudica)
                    .FirstOrDefault(v => v != null);
            }
            catch { }
            // Any exception while rereading is swallowed and leaves this null, so a read failure
            // ends as a refusal, never as a removal.
            if (attuale == null)
                return new EsitoCura
                {
                    Rifiutata = true,
                    Testo = Loc.T("La voce di {0} non è più tra le voci rimaste: non è stato tolto niente. Premi “Aggiorna” per rileggere l’elenco.", "The entry of {0} is no longer among the leftover entries: nothing was removed. Press “Refresh” to read the list again.", voce.Nome)
                };

            // The copy is written before anything is removed: if the export fails, the method
            // returns with the key untouched. The name joins local time to the second and a
            // trimmed entry name, e.g. "20240105-093012-My-App.reg".
            string file = Path.Combine(_cartellaCopie, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + NomeSicuro(voce.Nome) + ".reg");
            if (!_mondo.Esporta(voce.ChiaveCompleta, file))
                return new EsitoCura
                {
                    Riuscita = false,
                    Testo = Loc.T("La copia della voce di {0} non è riuscita, quindi la voce non è stata toccata.", "Copying the entry of {0} didn't work, so the entry wasn't touched.", voce.Nome)
                };

            // Removal counts only if the delete call reports success and a fresh check no longer
            // finds the key; a delete that returns true while the key survives still ends as a
            // failure, with the copy left in place.
            if (!_mondo.Togli(voce.DellUtente, voce.Sottochiave) || _mondo.VoceEsiste(voce.DellUtente, voce.Sottochiave))
                return new EsitoCura
                {
                    Riuscita = false,
                    Testo = Loc.T("La voce di {0} è ancora nell’elenco di Windows: non è stato possibile toglierla. La copia fatta prima resta in {1}.", "The entry of {0} is still in the Windows list: it couldn't be removed. The copy made before stays in {1}.", voce.Nome, file)
                };

            var esito = new EsitoCura
            {
                Riuscita = true,
                Testo = Loc.T("Voce di {0} tolta dall’elenco dei programmi. Se serve, si rimette da “Cosa è cambiato”.", "The entry of {0} was removed from the list of programs. If needed, it can be put back from “What changed”.", voce.Nome)
            };
            // A failure to write the cure log is only logged: the key is already gone, so the
            // success result is still returned, but without a log row there is nothing for undo to
            // read.
            try
            {
                _registro?.Registra(new VoceCura
                {
                    Chiave = ChiaveCura,
                    Cosa = Loc.T("Voce rimasta tolta dall’elenco dei programmi: {0}", "Leftover entry removed from the list of programs: {0}", voce.Nome),
                    Esito = voce.Motivo,
                    Riuscita = true,
                    Ripristino = Ripristino,
                    Dati = new Dictionary<string, string>
                    {
                        ["file"] = file, ["sottochiave"] = voce.Sottochiave,
                        ["utente"] = voce.DellUtente ? "1" : "0", ["nome"] = voce.Nome
                    }
                });
            }
            catch (Exception ex) { Log.Warn("voci-rimaste", "registro delle cure: " + ex.Message); }
            return esito;
        }

        /// <summary>Rimette la voce com'era, dalla copia fatta prima.</summary>
        public EsitoCura Annulla(VoceCura voce)
        {
            // Rows of other cure types, or ones no longer undoable, are refused before any file is
            // read.
            if (voce == null || !voce.Annullabile || voce.Ripristino != Ripristino)
                return new EsitoCura { Rifiutata = true, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
            string file = voce.Dati.TryGetValue("file", out var f) ? f : "";
            string sotto = voce.Dati.TryGetValue("sottochiave", out var s) ? s : "";
            bool utente = voce.Dati.TryGetValue("utente", out var u) && u == "1";
            // Without a stored name the subkey is shown in the messages instead.
            string nome = voce.Dati.TryGetValue("nome", out var n) ? n : sotto;
            // The backup file may have been deleted since the removal; with no file there is
            // nothing to import.
            if (file.Length == 0 || !_mondo.FileEsiste(file))
                return new EsitoCura { Riuscita = false, Testo = Loc.T("La copia della voce di {0} non c’è più: niente da rimettere.", "The copy of the entry of {0} is no longer there: nothing to put back.", nome) };
            // The import counts only if the key is found again afterwards; only then is the row
            // marked as undone, so a failed restore can be tried again.
            bool ok = _mondo.Importa(file) && _mondo.VoceEsiste(utente, sotto);
            if (ok) _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura
            {
                Riuscita = ok,
                Testo = ok ? Loc.T("Voce di {0} rimessa nell’elenco dei programmi, com’era.", "The entry of {0} was put back in the list of programs, as it was.", nome) : Loc.T("La voce di {0} non è tornata nell’elenco: non è stato possibile rimetterla.", "The entry of {0} didn't come back in the list: it couldn't be restored.", nome)
            };
        }

        private static string NomeSicuro(string nome)
        {
            // senza caratteri che il file system non tollera
            string s = new string((nome ?? "voce").Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == ' ' ? '-' : ch).ToArray());
            // Names longer than 40 characters are cut to 40; spaces become dashes as well.
            return s.Length > 40 ? s.Substring(0, 40) : s;
        }
    }
}
