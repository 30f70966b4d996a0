using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// La storia di un servizio nel Registro eventi di sistema: quando ne è stato cambiato
/// l'avvio e da chi, quante volte si è chiuso da solo e quante non è riuscito a partire,
/// negli ultimi <see cref="Giorni"/> giorni. La si aggiunge alle segnalazioni della
/// diagnosi che parlano di un servizio.
/// </summary>
public static class StoriaDeiServizi
{
    /// <summary>Quanto indietro guardiamo nel Registro eventi.</summary>
    public const int Giorni = 30;

    /// <summary>Identità che Windows annota da sé, non da chi l'ha disattivato.</summary>
    public const string AccountDiSistema = "SYSTEM";

    /// <summary>Scarto oltre il quale la data della chiave non si considera scritta
    /// con l'ultimo evento di cambio dell'avvio.</summary>
    public const int MinutiFraEventoEChiave = 2;

    /// <summary>
    /// Guards _memoria, so two concurrent readings neither both hit the Event Log nor tear the
    /// tuple.
    /// </summary>
    private static readonly object _chiave = new();
    private static (DateTime quando, List<EventoServizio>? eventi) _memoria;

    [DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKey", CharSet = CharSet.Unicode)]
    private static extern int RegQueryInfoKey(Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey,
        nint lpClass, nint lpcchClass, nint lpReserved, nint lpcSubKeys, nint lpcbMaxSubKeyLen,
        nint lpcbMaxClassLen, nint lpcValues, nint lpcbMaxValueNameLen, nint lpcbMaxValueLen,
        nint lpcbSecurityDescriptor, out long lpftLastWriteTime);

    /// <summary>
    /// Same as the overload below without a registry write time, so CambiatoFuoriDagliEventi always
    /// stays null.
    /// </summary>
    public static StoriaServizio Di(InfoServizio info, List<EventoServizio> eventi, DateTime adesso)
        => Di(info, eventi, adesso, null);

    /// <summary>
    /// Chiave scritta dopo l'ultimo evento vuol dire che chi ha messo quell'Avvio in
    /// registro non è passato da Windows: un file .reg o un programma che scrive nel
    /// registro non ci lascia il chi, e la frase deve dirlo secco anziché inventare una
    /// ragione.
    /// </summary>
    public static StoriaServizio Di(
        InfoServizio info, List<EventoServizio> eventi, DateTime adesso, DateTime? chiaveScrittaIl)
    {
        StoriaServizio risultato = new();
        if (info == null || eventi == null) return risultato;
        DateTime taglio = adesso.AddDays(-Giorni);

        // Events carrying the service key name match on it; the others match on the display name.
        // An event with neither matches nothing, even when the service's own display name is
        // empty.
        bool riguarda(EventoServizio e) =>
            e.Chiave.Length > 0
                ? string.Equals(e.Chiave, info.Nome, StringComparison.OrdinalIgnoreCase)
                : e.NomeVisibile.Length > 0
                    && string.Equals(e.NomeVisibile, info.NomeVisibile, StringComparison.OrdinalIgnoreCase);

        // L'ultimo cambio che Windows ha mai scritto per questo servizio — nella storia o
        // fuori.
        DateTime? ultimoEvento = eventi
            .Where(x => x != null && x.Id == 7040 && x.Quando <= adesso.AddMinutes(1) && riguarda(x))
            .Select(x => (DateTime?)x.Quando).Max();
        // A write time more than a minute ahead of adesso is ignored, as the event filters below
        // do, so a skewed clock gives no result.
        if (chiaveScrittaIl is { } cambiata && cambiata <= adesso.AddMinutes(1))
        {
            // The margin absorbs the short gap between the 7040 event and the key write. Example:
            // event at 10:00, key at 10:01 is the same change, key at 10:03 is a later one.
            bool piuTardi = ultimoEvento == null || cambiata > ultimoEvento.Value.AddMinutes(MinutiFraEventoEChiave);
            if (piuTardi) risultato.CambiatoFuoriDagliEventi = cambiata;
        }

        // Gli eventi degli ultimi Giorni giorni, dal più recente.
        foreach (var e in eventi
                     .Where(x => x != null && x.Quando >= taglio && x.Quando <= adesso.AddMinutes(1) && riguarda(x))
                     .OrderByDescending(x => x.Quando))
        {
            switch (e.Id)
            {
                case 7040:
                    // Events are newest first, so the first 7040 wins. If the key was written
                    // later, no 7040 is taken, and who and when are left empty rather than wrongly
                    // filled in.
                    if (risultato.AvvioCambiatoIl == null && risultato.CambiatoFuoriDagliEventi == null)
                    {
                        // Solo il cambio più recente, e solo se la chiave non è stata
                        // scritta dopo di lui.
                        risultato.AvvioCambiatoIl = e.Quando;
                        risultato.AvvioCambiatoDa = e.Utente ?? "";
                    }
                    break;
                case 7031:
                case 7034:
                    risultato.Chiusure++;
                    // Only the first match, the newest, sets the date, while the count keeps going
                    // over the whole window.
                    risultato.UltimaChiusura ??= e.Quando;
                    break;
                case 7000:
                case 7009:
                case 7023:
                    risultato.NonPartito++;
                    if (risultato.UltimoNonPartito == null)
                    {
                        risultato.UltimoNonPartito = e.Quando;
                        // The code comes from the newest failure only; event 7009 carries no code,
                        // so it gives 0.
                        risultato.CodiceNonPartito = CodiceDa(e.Codice);
                    }
                    break;
            }
        }
        return risultato;
    }

    /// <summary>Le cifre del codice, tolto tutto il resto; 0 se non ce ne sono.</summary>
    internal static int CodiceDa(string? codice)
    {
        // Keeps the digits wherever they are. Example: "%%1053" gives 1053. Text with no digits,
        // or so many that they overflow int, gives 0.
        string cifre = new((codice ?? "").Where(char.IsDigit).ToArray());
        return int.TryParse(cifre, out int n) ? n : 0;
    }

    /// <summary>
    /// Quando è stata scritta l'ultima volta la chiave del servizio nel registro; null
    /// se il nome non è valido o la chiave non si legge.
    /// </summary>
    public static DateTime? ChiaveScrittaIl(string nome)
    {
        // A slash in the name would reach a different subkey of Services, so such names are
        // refused before opening.
        if (string.IsNullOrWhiteSpace(nome) || nome.IndexOfAny(new[] { '\\', '/' }) >= 0) return null;
        try
        {
            // The 64-bit view is opened explicitly so that a 32-bit process does not read the
            // redirected key.
            using var macchina = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var chiave = macchina.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + nome);
            if (chiave == null) return null;
            // RegQueryInfoKey returns 0 on success; any other value means no time. The unused
            // out-parameters are passed as null.
            if (RegQueryInfoKey(chiave.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out long ultimaScrittura) != 0) return null;
            // The registry gives UTC FILETIME; it is turned into local time to compare with the
            // event times.
            return DateTime.FromFileTimeUtc(ultimaScrittura).ToLocalTime();
        }
        catch { return null; }
    }

    /// <summary>
    /// La storia in frasi: chi e quando ha disattivato il servizio, con i programmi
    /// entrati nel computer quel giorno, e quante volte si è chiuso da solo o non è
    /// partito. Il vuoto se non c'è niente da dire.
    /// </summary>
    public static string Frase(
        StoriaServizio s, InfoServizio info, Func<DateTime, List<string>>? entrati)
    {
        if (s == null || info == null) return "";
        var parti = new List<string>();

        // The date and author of the change are only told when the service is disabled now; the
        // crash and failure counts are told either way.
        if (info.Avvio == TipoAvvio.Disabilitato)
        {
            // Una chiave scritta senza nessun cambio che Windows abbia registrato: chi l'ha
            // disattivato non si può dire, ed è la risposta giusta — 'è stato lui perché non
            // c'era nessun altro' sarebbe un'accusa senza nessun indizio.
            if (s.CambiatoFuoriDagliEventi is { } fuori && s.AvvioCambiatoIl == null)
            {
                parti.Add(BraleTra.Helpers.Loc.T(
                    "La chiave del servizio nel registro è stata scritta il {0} alle {1}, dopo l'ultimo cambio che Windows ha registrato: chi l'ha disattivato non si può dire con certezza (spesso è un file .reg o un programma che scrive direttamente nel registro).",
                    "The service key in the registry was written on {0} at {1}, after the last change Windows recorded: who disabled it can't be said for sure (often a .reg file or a program writing directly in the registry).",
                    fuori.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM/yyyy"), BraleTra.Helpers.Loc.CulturaDelleDate), fuori.ToString(BraleTra.Helpers.Loc.FormatoData("HH:mm"), BraleTra.Helpers.Loc.CulturaDelleDate)));
            }
            else if (s.AvvioCambiatoIl is { } quando)
            {
                string data = quando.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM/yyyy"), BraleTra.Helpers.Loc.CulturaDelleDate);
                string ora = quando.ToString(BraleTra.Helpers.Loc.FormatoData("HH:mm"), BraleTra.Helpers.Loc.CulturaDelleDate);
                // An empty author leaves the sentence without who; SYSTEM is reported as a
                // program, never as a person.
                string chi = s.AvvioCambiatoDa.Length == 0
                    ? ""
                    : string.Equals(s.AvvioCambiatoDa, AccountDiSistema, StringComparison.OrdinalIgnoreCase)
                        ? BraleTra.Helpers.Loc.T(" da un programma che gira col sistema, non da una persona", " by a program running as the system, not by a person")
                        : BraleTra.Helpers.Loc.T(" dall'account {0}", " by the account {0}", s.AvvioCambiatoDa);
                string frase = BraleTra.Helpers.Loc.T(
                    "Disattivato il {0} alle {1}{2}", "Disabled on {0} at {1}{2}", data, ora, chi);

                // Quel giorno è entrato qualcosa nel computer — un aggiornamento o un
                // programma. Non prova il nesso col fermo, ma è un indizio.
                List<string> giorno = new();
                // The list of programs only adds a clue, so a delegate that fails or returns null
                // just drops it. Only the first three names are shown.
                try { giorno = entrati?.Invoke(quando.Date) ?? new(); } catch { }
                if (giorno.Count > 0)
                {
                    frase += BraleTra.Helpers.Loc.T(
                        "; quel giorno è entrato nel computer {0}", "; that day {0} was installed", string.Join(", ", giorno.Take(3)));
                }
                parti.Add(frase + ".");
            }
            else
            {
                // Disabled but with no 7040 in the window and no later key write: the text says
                // the log doesn't keep it, instead of guessing.
                parti.Add(BraleTra.Helpers.Loc.T("Quando sia stato disattivato il Registro eventi non lo conserva: più di {0} giorni fa, o il registro è stato svuotato.", "The Event Log doesn't keep when it was disabled: more than {0} days ago, or the log was cleared.", Giorni));
            }
        }

        if (s.Chiusure > 0)
        {
            // UltimaChiusura is set whenever Chiusure is above 0, so the ! cannot fail here.
            parti.Add(BraleTra.Helpers.Loc.N(s.Chiusure,
                "Negli ultimi {1} giorni si è chiuso da solo 1 volta (l'ultima il {2}).",
                "Negli ultimi {1} giorni si è chiuso da solo {0} volte (l'ultima il {2}).",
                "In the last {1} days it stopped on its own once (last on {2}).",
                "In the last {1} days it stopped on its own {0} times (last on {2}).",
                Giorni, s.UltimaChiusura!.Value.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM HH:mm"), BraleTra.Helpers.Loc.CulturaDelleDate)));
        }
        if (s.NonPartito > 0)
        {
            parti.Add(BraleTra.Helpers.Loc.N(s.NonPartito,
                "Negli ultimi {1} giorni non è riuscito a partire 1 volta",
                "Negli ultimi {1} giorni non è riuscito a partire {0} volte",
                "In the last {1} days it failed to start once",
                "In the last {1} days it failed to start {0} times", Giorni) +
                (s.CodiceNonPartito != 0
                    ? ": " + BraleTra.Helpers.Loc.T("codice {0}, {1}", "code {0}, {1}", s.CodiceNonPartito, CodiciWindows.InParole(s.CodiceNonPartito).TrimEnd('.'))
                    : "") + ".");
        }
        return string.Join(" ", parti);
    }

    /// <summary>
    /// Aggiunge la storia a ogni segnalazione della diagnosi che parla di un servizio
    /// esistente e, per i servizi disattivati, la scelta di chi li ha fermati.
    /// </summary>
    public static void Arricchisci(DiagnosiGuaio? d,
                                   Func<string, InfoServizio> leggi,
                                   List<EventoServizio>? eventi, DateTime adesso,
                                   Func<DateTime, List<string>>? entrati,
                                   bool? gestito = null)
    {
        // Without eventi no history is computed, but the choice for disabled services can still
        // come from gestito.
        if (d == null || leggi == null) return;
        // Una segnalazione alla volta: un servizio che non si legge si salta e le altre
        // vanno avanti.
        foreach (SegnaleGuaio s in d.Segnali)
        {
            string nome = NomeDelServizio(s.Codice);
            if (nome.Length == 0) continue;
            InfoServizio info;
            // A read failure for one service skips only its report.
            try { info = leggi(nome); } catch { continue; }
            if (info == null || !info.Esiste) continue;

            // Gli eventi si possono non leggere: senza si scrive come faceva la frase, e
            // la storia non perde nulla che aveva prima.
            StoriaServizio storia = eventi != null ? Di(info, eventi, adesso, ChiaveScrittaIl(nome)) : new StoriaServizio();
            if (eventi != null)
            {
                string frase = Frase(storia, info, entrati);
                // Not appending a sentence already there makes repeated calls idempotent on
                // Dettaglio.
                if (frase.Length > 0 && !s.Dettaglio.Contains(frase, StringComparison.Ordinal))
                    s.Dettaglio = (s.Dettaglio.TrimEnd() + " " + frase).Trim();
            }

            // Un servizio spento di proposito non ha bisogno dell'errore di prima:
            // si dice di chi è stata la scelta.
            if (s.Codice.StartsWith("servizio-disattivato:", StringComparison.Ordinal)
                && info.Avvio == TipoAvvio.Disabilitato)
            {
                // An empty answer leaves any earlier Scelta untouched.
                string detta = SceltaDiChi(storia, gestito);
                if (detta.Length > 0) s.Scelta = detta;
            }
        }
    }

    /// <summary>
    /// Di chi è stata la scelta di disattivare il servizio: di chi gestisce il computer,
    /// se è gestito, o dell'account che ha cambiato l'avvio, se è una persona.
    /// Restituisce il vuoto quando la storia non lo dice con certezza.
    /// </summary>
    public static string SceltaDiChi(StoriaServizio? storia, bool? gestito)
    {
        // A managed computer wins over the history: no account is named.
        if (gestito == true)
            return BraleTra.Helpers.Loc.T("su questo computer i servizi li decide chi lo gestisce", "on this computer services are decided by whoever manages it");
        // A key written after the last 7040 means the event's account may not be the author, so no
        // choice is given.
        if (storia == null || storia.CambiatoFuoriDagliEventi != null
            || storia.AvvioCambiatoIl == null) return "";
        string chi = storia.AvvioCambiatoDa ?? "";
        if (chi.Length == 0 || string.Equals(chi, AccountDiSistema, StringComparison.OrdinalIgnoreCase)) return "";
        return BraleTra.Helpers.Loc.T("disattivato dall'account {0} il {1}, una scelta di chi usa il computer", "disabled by the account {0} on {1}, a choice of whoever uses the computer", chi, storia.AvvioCambiatoIl.Value.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM/yyyy"), BraleTra.Helpers.Loc.CulturaDelleDate));
    }

    /// <summary>
    /// La lettura sul computer vero: i servizi da Windows, gli eventi con la memoria di
    /// un minuto e i programmi entrati dal diario. Se nessuna segnalazione parla di un
    /// servizio non si legge niente.
    /// </summary>
    public static void Arricchisci(DiagnosiGuaio? d, IServiziDiWindows windows)
    {
        if (d == null || windows == null || !windows.Vero) return;
        // Returns early before any reading, so the Event Log and the registry are not touched when
        // no report is about a service.
        if (!d.Segnali.Any(s => NomeDelServizio(s.Codice).Length > 0)) return;
        bool? gestito = null;
        try { gestito = RegolaDellAzione.LeggiGestito.Invoke(); } catch { }
        // Lettore can return null when the Event Log can't be read; the overload below then skips
        // the sentences.
        try { Arricchisci(d, windows.Leggi, Lettore?.Invoke(), DateTime.Now, ProgrammiEntrati, gestito); } catch (Exception ex) { Log.Warn("storia-servizi", ex.Message); }
    }

    /// <summary>Nome del servizio nel codice di una segnalazione, o il vuoto. Il codice
    /// è 'servizio-disattivato:' o 'servizio-fermo:' col nome del servizio in coda.</summary>
    public static string NomeDelServizio(string? codice)
    {
        foreach (string p in new[] { "servizio-disattivato:", "servizio-fermo:" })
            if ((codice ?? "").StartsWith(p, StringComparison.Ordinal)) return codice![p.Length..];
        return "";
    }

    // Gli eventi letti restano buoni per un minuto: più letture ravvicinate non
    // rileggono il Registro eventi.
    private static List<EventoServizio>? LeggiConMemoria()
    {
        lock (_chiave)
        {
            // A null result is never kept, so a failed read is retried at the next call instead of
            // lasting a minute.
            if (_memoria.eventi != null && DateTime.Now - _memoria.quando < TimeSpan.FromMinutes(1))
                return _memoria.eventi;
            List<EventoServizio>? adesso = LeggiDavvero();
            _memoria = (DateTime.Now, adesso);
            return adesso;
        }
    }

    public static List<EventoServizio>? LeggiDavvero()
    {
        List<EventoServizio> eventi = new();
        var memoria = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Solo gli eventi del Service Control Manager degli ultimi Giorni giorni,
            // dal più recente.
            long finestra = Giorni * 24L * 60 * 60 * 1000;
            string xpath = "*[System[Provider[@Name='Service Control Manager'] and (EventID=7040 or EventID=7031 " +
                $"or EventID=7034 or EventID=7000 or EventID=7009 or EventID=7023) and TimeCreated[timediff(@SystemTime) <= {finestra}]]]";
            var log = new EventLogQuery("System", PathType.LogName, xpath) { ReverseDirection = true };
            using var lettore = new EventLogReader(log);
            EventRecord? ev;
            // The cap of 3000 bounds time and memory; with ReverseDirection the newest are kept.
            while (eventi.Count < 3000 && (ev = lettore.ReadEvent()) != null)
            {
                // Disposes each record once its fields are copied.
                using var letto = ev;
                var campi = ev.Properties.Select(x => x.Value as string ?? Convert.ToString(x.Value) ?? "").ToList();
                var e = new EventoServizio { Id = ev.Id, Quando = ev.TimeCreated ?? DateTime.MinValue };
                switch (ev.Id)
                {
                    case 7009:   // tipo, nome visibile
                        e.NomeVisibile = campi.ElementAtOrDefault(1) ?? "";
                        break;
                    case 7040:   // nome visibile, vecchio tipo, nuovo tipo, nome chiave
                        e.NomeVisibile = campi.ElementAtOrDefault(0) ?? "";
                        e.Chiave = campi.ElementAtOrDefault(3) ?? "";
                        // Only 7040 records an account; the memoria dictionary avoids translating
                        // the same SID once per event.
                        e.Utente = Account(ev.UserId?.Value, memoria);
                        break;
                    case 7000:   // nome visibile, causa
                    case 7023:   // nome visibile, codice di uscita
                        e.NomeVisibile = campi.ElementAtOrDefault(0) ?? "";
                        // Only 7000 and 7023 reach here, so the condition always holds.
                        e.Codice = ev.Id == 7000 || ev.Id == 7023 ? campi.ElementAtOrDefault(1) ?? "" : "";
                        break;
                    default:     // 7031, 7034: nome visibile
                        e.NomeVisibile = campi.ElementAtOrDefault(0) ?? "";
                        break;
                }
                eventi.Add(e);
            }
            return eventi;
        }
        catch (Exception ex) { Log.Warn("storia-servizi", "eventi non letti: " + ex.Message); return null; }
    }

    /// <summary>SID in nome dell'account. Ogni SID è risolto una volta sola per
    /// lettura; gli account di sistema diventano <see cref="AccountDiSistema"/>.</summary>
    private static string Account(string? sid, Dictionary<string, string> memoria)
    {
        if (string.IsNullOrEmpty(sid)) return "";
        // LocalSystem, LocalService and NetworkService all count as Windows acting by itself.
        if (sid == "S-1-5-18" || sid == "S-1-5-19" || sid == "S-1-5-20") return AccountDiSistema;
        if (!memoria.TryGetValue(sid, out string? nome))
        {
            try
            {
                string completo = new System.Security.Principal.SecurityIdentifier(sid)
                    .Translate(typeof(System.Security.Principal.NTAccount)).Value;
                int v = completo.LastIndexOf('\\');
                // Drops the domain or computer prefix, keeping only the account name.
                nome = v >= 0 ? completo[(v + 1)..] : completo;
            }
            catch { nome = ""; }    // non risolto: resta senza nome
            memoria[sid] = nome;
        }
        return nome;
    }

    /// <summary>Programmi entrati nel computer quel giorno, dal diario; una lista vuota
    /// se il giorno non c'è o il diario non si legge.</summary>
    private static List<string> EntratiDalDiario(DateTime giorno)
    {
        try
        {
            // The key must match the yyyy-MM-dd format of DiarioPoint.Date for the day to be
            // found.
            string chiave = giorno.ToString("yyyy-MM-dd");
            DiarioPoint? p = new DiarioService().Load().FirstOrDefault(x => x.Date == chiave);
            return p?.NewPrograms?.Where(x => !string.IsNullOrWhiteSpace(x)).ToList() ?? new();
        }
        catch { return new List<string>(); }
    }

    /// <summary>La lettura reale, con la memoria di un minuto.</summary>
    public static Func<List<EventoServizio>?>? Lettore { get; set; } = LeggiConMemoria;

    /// <summary>
    /// Settable so that another source can take the place of the journal; null means no programs
    /// are added.
    /// </summary>
    public static Func<DateTime, List<string>>? ProgrammiEntrati { get; set; } = EntratiDalDiario;
}

public sealed class EventoServizio
{
    public int Id { get; set; }
    public DateTime Quando { get; set; }
    public string Chiave { get; set; } = "";
    public string NomeVisibile { get; set; } = "";
    public string Codice { get; set; } = "";
    public string Utente { get; set; } = "";
}

public sealed class StoriaServizio
{
    public DateTime? AvvioCambiatoIl { get; set; }
    public string AvvioCambiatoDa { get; set; } = "";
    public int Chiusure { get; set; }
    public DateTime? UltimaChiusura { get; set; }
    public int NonPartito { get; set; }
    public DateTime? UltimoNonPartito { get; set; }
    /// <summary>Il codice di errore dell'ultima partenza fallita — 1053, 1069… —
    /// o 0 se l'evento non ne porta uno.</summary>
    public int CodiceNonPartito { get; set; }
    /// <summary>Quando la chiave del servizio è stata scritta, se è dopo l'ultimo cambio
    /// che Windows ha registrato.</summary>
    public DateTime? CambiatoFuoriDagliEventi { get; set; }
}
