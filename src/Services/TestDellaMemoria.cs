using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    // Il test della memoria di Windows: si prenota al prossimo riavvio quando il computer mostra
    // segni che lo giustificano, letti da quello che il sistema scrive da solo.
    public static class TestDellaMemoria
    {
        // I segni contano solo se sono recenti.
        public const int GiorniSegni = 30;
        // Un blocco da solo non basta.
        public const int BlocchiMinimi = 2;
        public const string Lavoro = "memoria";
        // Identificatore del test della memoria nel BCD.
        public const string Identificatore = "{memdiag}";
        // Il guid, per quando {memdiag} manca.
        public const string Guid = "{b2721d73-1db4-4c62-bf78-c548a880142d}";
        // Dopo il riavvio si aspetta tanto prima di dire che il test non ha lasciato un esito.
        public const int MinutiPerLEsito = 20;
        // MemTestError: il test si è fermato per un errore suo. Non dice che la memoria sia guasta.
        public const string RisultatoTestNonRiuscito = "MemTestError";

        // I tre segni dopo l'ultimo test: quanti blocchi, quanti di codice diverso tra loro, e quanti
        // errori dell'hardware.
        public static (int blocchi, int pateBlocchi, int erroriHw) Segni(FattiTestMemoria f)
        {
            // With no facts, every count is zero, so HaSegni is false and nothing can be booked.
            if (f == null) return (0, 0, 0);
            // With no previous test, every block and hardware error read counts. Once a test is
            // recorded, only what came after it is a sign, so a clean test resets the counts.
            DateTime da = f.UltimoTest ?? DateTime.MinValue;
            var blocchi = new List<(DateTime quando, string codice)>();
            // Entries exactly at the time of the last test are left out; the comparison is strict.
            foreach (var b in f.Blocchi) if (b.Item1 > da) blocchi.Add(b);
            var codici = new HashSet<string>();
            foreach (var b in blocchi)
            {
                // Codes differing only in case or surrounding spaces count once: " 0x1A " and
                // "0x1a" are the same code. Empty or null codes still add to the block count but
                // never to the distinct codes.
                string c = (b.codice ?? "").Trim().ToLowerInvariant();
                if (c.Length > 0) codici.Add(c);
            }
            int pate = codici.Count;
            int hw = 0;
            // Only errors after the last test count, with the same strict comparison as the
            // blocks.
            foreach (DateTime t in f.ErroriHardware) if (t > da) hw++;
            return (blocchi.Count, pate, hw);
        }

        // Quanti blocchi dopo l'ultimo test hanno un codice con cui la memoria si denuncia.
        public static int BlocchiDellaMemoria(FattiTestMemoria f)
        {
            if (f == null) return 0;
            DateTime da = f.UltimoTest ?? DateTime.MinValue;
            int n = 0;
            foreach (var b in f.Blocchi)
            {
                // Same cut-off as Segni: blocks at or before the last test are ignored.
                if (b.Item1 <= da) continue;
                int? codice = NumeroDelCodice(b.Item2);
                // A code that cannot be parsed gives null and never counts as a memory code.
                if (codice != null && Array.IndexOf(CodiciDellaMemoria, codice.Value) >= 0) n++;
            }
            return n;
        }

        // I bugcheck con cui la memoria si denuncia.
        public static readonly int[] CodiciDellaMemoria = { 26, 78, 299 };

        // Da un codice come '0x0000001a (0x..)' il numero esadecimale prima dello spazio.
        // Quelli che non si capiscono non contano.
        private static int? NumeroDelCodice(string codice)
        {
            // Worked example: "0x0000001a (0x..)" loses the prefix, is cut at the space to
            // "0000001a", and parses as hex to 26. Without "0x", "1a" also gives 26.
            string c = (codice ?? "").Trim();
            if (c.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) c = c.Substring(2);
            // The cut happens only when the separator is not the first character. A text starting
            // with "(" stays whole and then fails to parse.
            int sp = c.IndexOfAny(new[] { ' ', '(' });
            if (sp > 0) c = c.Substring(0, sp);
            // Invariant culture and hex style only, so a decimal-looking "26" reads as 0x26 = 38.
            if (!int.TryParse(c, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out int n)) return null;
            return n;
        }

        // Il test si può prenotare quando ci sono segni, non è già prenotato e l'ultimo test non ha
        // trovato errori.
        public static bool SiPuoPrenotare(FattiTestMemoria f)
        {
            // Prenotato must be exactly false. When the booking state is unknown (null) nothing is
            // offered, and neither is it when the last test found errors.
            return f != null && f.Letto && f.Prenotato == false && f.ConErrori != true && HaSegni(f);
        }

        // Due blocchi di codici diversi, oppure un errore dell'hardware, oppure due blocchi con un
        // codice della memoria.
        public static bool HaSegni(FattiTestMemoria f)
        {
            var (blocchi, pate, hw) = Segni(f);
            // For example, 3 blocks with two different codes qualify, and so does a single
            // hardware error. Two blocks with the same non-memory code do not.
            return (blocchi >= BlocchiMinimi && pate >= 2) || hw > 0 || BlocchiDellaMemoria(f) >= BlocchiMinimi;
        }

        /// <summary>
        /// Returns the check row shown to the user, or null when the events could not be read. The
        /// order of the branches decides priority: booked, then last test with errors, then signs,
        /// then a clean last test, then nothing found.
        /// </summary>
        public static VoceControllo Voce(FattiTestMemoria f)
        {
            if (f == null || !f.Letto) return null;
            string area = Loc.T("Memoria", "Memory");
            string titolo = Loc.T("Test della memoria", "Memory test");
            // Empty when there has never been a test. Only the branches that mention a date use
            // it.
            string quando = f.UltimoTest?.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate) ?? "";

            if (f.Prenotato == true)
                return new VoceControllo
                {
                    Area = area, Titolo = titolo, Gravita = "verifica",
                    Esito = Loc.T("Il test della memoria parte al prossimo riavvio.", "The memory test starts at the next restart."),
                    Perche = Loc.T("Dura da 10 a 30 minuti, prima che parta Windows. Poi BraleTra mostra qui l'esito.", "It takes 10 to 30 minutes, before Windows starts. Then BraleTra shows the result here.")
                };
            if (f.ConErrori == true)
                return new VoceControllo
                {
                    Area = area, Titolo = titolo, Gravita = "attenzione",
                    Esito = Loc.T("Il test della memoria del {0} ha trovato errori.", "The memory test on {0} found errors.", quando),
                    Perche = Loc.T("Un banco di memoria non funziona bene e può bloccare il computer, e un blocco durante un salvataggio può rovinare un file: prima di tutto una copia dei file che contano, poi il computer da un tecnico. Il test di Windows non dice quale banco.", "A memory module isn't working well and can freeze the computer, and a freeze while saving can damage a file: first a copy of the files that matter, then the computer to a technician. The Windows test doesn't say which module."),
                    Risoluzione = "backup.copia"
                };

            var (blocchi, pate, hw) = Segni(f);
            // The Esito text follows the first rule in HaSegni. When that rule does not hold, the
            // hardware-error wording is shown with hw as the number if there are hardware errors,
            // otherwise the number of blocks is shown.
            if (HaSegni(f))
                return new VoceControllo
                {
                    Area = area, Titolo = titolo, Gravita = "verifica",
                    Esito = blocchi >= BlocchiMinimi && pate >= 2
                        ? Loc.N(blocchi, "Il computer si è bloccato 1 volta in {1} giorni.", "Il computer si è bloccato {0} volte in {1} giorni, in modi diversi.", "The computer froze once in {1} days.", "The computer froze {0} times in {1} days, in different ways.", TestDellaMemoria.GiorniSegni)
                        : hw > 0
                        ? Loc.N(hw, "Windows ha registrato 1 errore dell'hardware in {1} giorni.", "Windows ha registrato {0} errori dell'hardware in {1} giorni.", "Windows recorded 1 hardware error in {1} days.", "Windows recorded {0} hardware errors in {1} days.", TestDellaMemoria.GiorniSegni)
                        : Loc.N(blocchi, "Il computer si è bloccato 1 volta in {1} giorni.", "Il computer si è bloccato {0} volte in {1} giorni.", "The computer froze once in {1} days.", "The computer froze {0} times in {1} days.", TestDellaMemoria.GiorniSegni),
                    Perche = Loc.T("La memoria è una delle cause possibili. Il test di Windows la prova al riavvio, in 10-30 minuti.", "Memory is one of the possible causes. The Windows test checks it at restart, in 10-30 minutes.") + (f.UltimoTest != null ? " " + Loc.T("L'ultimo test, del {0}, era pulito.", "The last test, on {0}, was clean.", quando) : ""),
                    Risoluzione = "memoria.test-al-riavvio"
                };

            // Reached only when there are no signs, so a clean last test is reported as such.
            if (f.ConErrori == false)
                return new VoceControllo
                {
                    Area = area, Titolo = titolo, Gravita = "ok",
                    Esito = Loc.T("Il test della memoria del {0} non ha trovato errori.", "The memory test on {0} found no errors.", quando),
                    Perche = Loc.T("Letto dal registro di Windows.", "Read from the Windows log.")
                };
            return new VoceControllo
            {
                Area = area, Titolo = titolo, Gravita = "ok",
                Esito = Loc.T("Nessun blocco del computer che faccia pensare alla memoria.", "No computer freezes that point to the memory."),
                Perche = Loc.T("Il test della memoria si propone solo se il computer si blocca in modi diversi.", "The memory test is offered only if the computer freezes in different ways.")
            };
        }

        // L'esito del test dopo il riavvio; null finché non c'è niente da dire.
        public static Risoluzioni.EsitoDopoIlRiavvio EsitoAlRiavvio(FattiTestMemoria f, DateTime adesso)
        {
            // Without a start time there is nothing to compare against, so no result is given.
            if (f == null || !f.Letto || f.UltimoAvvio == null) return null;
            // A test recorded after, or up to five minutes before, the computed start of this
            // session belongs to this restart. The start time comes from the tick count, so it is
            // approximate.
            if (f.UltimoTest != null && f.UltimoTest.Value > f.UltimoAvvio.Value.AddMinutes(-5))
                return f.ConErrori == true
                    ? new Risoluzioni.EsitoDopoIlRiavvio { Riuscita = false, Testo = Loc.T("Il test della memoria ha trovato errori: un banco di memoria non funziona bene. Porta il computer da un tecnico.", "The memory test found errors: a memory module isn't working well. Take the computer to a technician.") }
                    : new Risoluzioni.EsitoDopoIlRiavvio { Riuscita = true, Testo = Loc.T("Il test della memoria non ha trovato errori.", "The memory test found no errors.") };
            // TestNonRiuscito guarantees UltimoTentativo is not null here, so .Value is safe to
            // read. The same five-minute margin applies.
            if (TestNonRiuscito(f) && f.UltimoTentativo.Value > f.UltimoAvvio.Value.AddMinutes(-5))
                return new Risoluzioni.EsitoDopoIlRiavvio { Riuscita = null, Testo = Loc.T("Al riavvio il test della memoria si è fermato per un errore del test stesso: Windows non ha potuto provare la memoria. Non vuol dire che la memoria sia guasta.", "At restart the memory test stopped because of an error in the test itself: Windows couldn't check the memory. It doesn't mean the memory is faulty.") };
            // While the booking is still in place, or during the first MinutiPerLEsito minutes
            // after start, silence is not yet a failure.
            if (f.Prenotato == true || (adesso - f.UltimoAvvio.Value).TotalMinutes < MinutiPerLEsito) return null;
            return new Risoluzioni.EsitoDopoIlRiavvio { Riuscita = null, Testo = Loc.T("Al riavvio il test della memoria non è partito, oppure è stato interrotto: nessun esito scritto da Windows.", "At restart the memory test didn't run, or was interrupted: Windows wrote no result.") };
        }

        // Il test è partito e si è fermato per un errore suo — non perché la memoria fosse guasta.
        public static bool TestNonRiuscito(FattiTestMemoria f)
        {
            // A failure counts only when a LastRun time was also read. The comparison ignores case
            // and surrounding spaces.
            return f != null && f.UltimoTentativo != null
                && string.Equals((f.UltimoRisultato ?? "").Trim(), RisultatoTestNonRiuscito, StringComparison.OrdinalIgnoreCase);
        }

        // Le voci di registro che prenotano il test.
        public static readonly (string chiave, string valore, int messo)[] Prenotazione = new[]
        {
            (@"SYSTEM\CurrentControlSet\Control\MemoryDiagnostic", "RunMemDiag", 1),
            (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Reliability\MemoryDiagnostic", "LaunchType", 2),
            (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Reliability\MemoryDiagnostic", "ScheduleType", 4),
        };

        /// <summary>
        /// LastRun is read as UTC in the fixed form "MM-dd-yyyy HH:mm:ss" and returned as local
        /// time. Any other form gives null.
        /// </summary>
        public static DateTime? TentativoDa(string lastRun)
        {
            if (DateTime.TryParseExact((lastRun ?? "").Trim(), "MM-dd-yyyy HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out DateTime t)) return t.ToLocalTime();
            return null;
        }

        /// <summary>
        /// Combines the registry flag with the boot manager output. With the flag unread, only the
        /// boot manager decides, and null means unknown. With the flag read, either source saying
        /// booked is enough, and a value of 0 with no bootsequence gives false.
        /// </summary>
        public static bool? PrenotatoDa(int? runMemDiag, string uscitaBcd)
        {
            bool? da = PrenotatoDa(uscitaBcd);
            if (runMemDiag == null) return da;
            return runMemDiag.Value != 0 || da == true;
        }

        // Solo le righe di bootsequence contano: il test è prenotato se vi compare {memdiag} o il suo guid.
        public static bool? PrenotatoDa(string uscita)
        {
            // Null, meaning unknown, when bcdedit gave no usable output. This is distinct from
            // false.
            if (string.IsNullOrWhiteSpace(uscita)) return null;
            foreach (string riga in uscita.Split('\n'))
            {
                string r = riga.Trim();
                // Only the first bootsequence line is examined; the method returns on it.
                if (!r.StartsWith("bootsequence", StringComparison.OrdinalIgnoreCase)) continue;
                return r.IndexOf(Identificatore, StringComparison.OrdinalIgnoreCase) >= 0
                    || r.IndexOf(Guid, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            // There is output but no bootsequence line, so the test is not booked.
            return false;
        }
    }

    // Legge da solo quanto gli serve (eventi, registro, bcdedit).
    public sealed class MondoTestMemoriaVero : IMondoTestMemoria
    {
        public FattiTestMemoria Leggi()
        {
            var f = new FattiTestMemoria();
            try
            {
                // Only the newest result event is read. Event 1202 marks the test as having found
                // errors; any other matching event marks it clean.
                Risoluzioni.EventiPerIDottori.Leggi("System",
                    "*[System[Provider[@Name='Microsoft-Windows-MemoryDiagnostics-Results'] and (EventID=1201 or EventID=1202)]]",
                    1, e => { f.UltimoTest = e.TimeCreated; f.ConErrori = e.Id == 1202; });
                // The same window of GiorniSegni days bounds both queries below. Each query is
                // capped at 200 events.
                string ms = Risoluzioni.EventiPerIDottori.Ms(TestDellaMemoria.GiorniSegni);
                // Il codice del blocco si prende dai rapporti WER, con l'ora dell'evento.
                Risoluzioni.EventiPerIDottori.Leggi("System",
                    "*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001 and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]",
                    200, e => { if (e.TimeCreated != null) f.Blocchi.Add((e.TimeCreated.Value, CodiceDelBlocco(Risoluzioni.EventiPerIDottori.Proprieta(e, 0)))); });
                Risoluzioni.EventiPerIDottori.Leggi("System",
                    "*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]",
                    200, e => { if (e.TimeCreated != null) f.ErroriHardware.Add(e.TimeCreated.Value); });
                // Letto becomes true only if all three event queries succeed. Without it, Voce and
                // EsitoAlRiavvio return null and booking is refused.
                f.Letto = true;
            }
            catch (Exception ex) { Log.Warn("memoria-test", "eventi: " + ex.Message); f.Letto = false; }

            int? runMemDiag = null; string uscita = null;
            try
            {
                // A missing key or a non-integer value reads as 0, not null. It stays null only if
                // the read throws.
                var (percorso, chiave, _) = TestDellaMemoria.Prenotazione[0];
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(percorso))
                    runMemDiag = k?.GetValue(chiave) is int v ? v : 0;
            }
            catch (Exception ex) { Log.Warn("memoria-test", "registro: " + ex.Message); }

            // Senza LastRun il tentativo non c'è.
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(TestDellaMemoria.Prenotazione[1].chiave))
                {
                    // The reliability key is the one listed second in Prenotazione.
                    f.UltimoTentativo = TestDellaMemoria.TentativoDa(k?.GetValue("LastRun") as string);
                    f.UltimoRisultato = k?.GetValue("LastResult") as string;
                }
            }
            catch (Exception ex) { Log.Warn("memoria-test", "risultato: " + ex.Message); }
            try
            {
                // If bcdedit fails, uscita stays null and the booking state falls back to the
                // registry flag alone.
                var r = ProcessRunner.Run(ProcessRunner.ResolveSystemExe("bcdedit.exe"), new[] { "/enum", "{bootmgr}" }, 15_000);
                if (r.Ok) uscita = r.StdOut;
            }
            catch (Exception ex) { Log.Warn("memoria-test", "bcdedit: " + ex.Message); }
            f.Prenotato = TestDellaMemoria.PrenotatoDa(runMemDiag, uscita);
            // The session start is estimated as now minus the time since boot.
            try { f.UltimoAvvio = DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64); } catch { }
            return f;
        }
        private static string CodiceDelBlocco(string testo)
        {
            string t = (testo ?? "").Trim();
            int sp = t.IndexOfAny(new[] { ' ', '(' });
            // Keeps only the code before the first space or "(". A text starting with "(" is kept
            // whole.
            return sp > 0 ? t.Substring(0, sp) : t;
        }
        /// <summary>
        /// Returns true only if every write succeeded. Any exception is logged and gives false.
        /// </summary>
        public bool Prenota(bool prenota)
        {
            try
            {
                if (prenota)
                {
                    // Booking writes all three values as DWORDs and creates the keys when they are
                    // missing.
                    foreach (var (percorso, chiave, valore) in TestDellaMemoria.Prenotazione)
                        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(percorso, true))
                            k.SetValue(chiave, valore, RegistryValueKind.DWord);
                }
                else
                {
                    // Undoing removes only RunMemDiag. The reliability values stay as they were,
                    // and a missing value is not an error.
                    var (percorso, chiave, _) = TestDellaMemoria.Prenotazione[0];
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(percorso, true))
                        k?.DeleteValue(chiave, false);
                }
                // Se bootsequence è ancora nel bcd, si toglie con deletevalue.
                if (!prenota)
                {
                    // The boot manager may still hold the bootsequence entry. It is removed only
                    // when the output shows it, and the result of that removal becomes the return
                    // value.
                    var esito = ProcessRunner.Run(ProcessRunner.ResolveSystemExe("bcdedit.exe"), new[] { "/enum", "{bootmgr}" }, 15_000);
                    if (esito.Ok && TestDellaMemoria.PrenotatoDa(esito.StdOut) == true)
                        return ProcessRunner.Run(ProcessRunner.ResolveSystemExe("bcdedit.exe"), new[] { "/deletevalue", "{bootmgr}", "bootsequence" }, 15_000).Ok;
                }
                return true;
            }
            catch (Exception ex) { Log.Warn("memoria-test", "prenota: " + ex.Message); return false; }
        }
    }
}
