using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraleTra.Services.Traguardi;

/// <summary>Quello che si è letto sul computer in un controllo; -1 dove non si sa.</summary>
public sealed class LetturaTraguardi
{
    /// <summary>Il punteggio di salute, oppure -1.</summary>
    public int Punteggio { get; set; } = -1;
    /// <summary>1 se un backup riuscito entro 48 ore, 0 se non c'è o è vecchio, -1 se non si sa.</summary>
    public int BackupOk { get; set; } = -1;
    /// <summary>Errori gravi, oppure -1.</summary>
    public int ErroriGravi { get; set; } = -1;
    /// <summary>Aggiornamenti di Windows in ritardo, oppure -1.</summary>
    public int AggiornamentiInRitardo { get; set; } = -1;
    /// <summary>La temperatura del processore, oppure -1.</summary>
    public double Temperatura { get; set; } = -1;
    /// <summary>I punti di ripristino di Windows, oppure -1 perché l'attrezzo non c'è.</summary>
    public int PuntiDiRipristino { get; set; } = -1;
    /// <summary>L'identificativo dell'ultimo di quei punti, per contare bene.</summary>
    public string UltimoPunto { get; set; } = "";
}

/// <summary>Il punto unico dal quale passano le scritture dei traguardi; fa sapere quando
/// una medaglia appena vinta va annunciata.</summary>
public sealed class TraguardiService
{
    private readonly string _percorso;
    private readonly object _lock = new();
    private static readonly JsonSerializerOptions Opzioni = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never };

    /// <summary>
    /// Default store under the portable data folder; the other constructor lets tests use any path.
    /// </summary>
    public TraguardiService() : this(Path.Combine(Helpers.PortablePaths.DataDir, "traguardi.json")) { }
    public TraguardiService(string percorso) { _percorso = percorso; }

    /// <summary>Una medaglia appena vinta, da annunciare.</summary>
    public event Action<Medaglia>? MedagliaNuova;
    /// <summary>
    /// Raised after every successful save, outside the lock.
    /// </summary>
    public event Action? Cambiato;

    /// <summary>Legge il file con gli argini, riempiendo le parti che mancano.</summary>
    public DatiTraguardi Leggi()
    {
        lock (_lock)
        {
            // A failed read yields fresh data here only for display; Modifica checks SiPuoScrivere
            // before writing.
            var d = Helpers.LetturaSicura.Leggi(_percorso, t => JsonSerializer.Deserialize<DatiTraguardi>(t), "traguardi").Valore ?? new DatiTraguardi();
            d.Giorni ??= new List<GiornoTraguardi>();
            d.Ottenute ??= new Dictionary<string, Dictionary<string, string>>();
            d.DaAnnunciare ??= new List<string>();
            return d;
        }
    }

    /// <summary>Il giorno considerato "oggi". Fisso nel collaudo, così si prova ogni data.</summary>
    public DateTime? OggiFisso { get; set; }
    /// <summary>
    /// Date only, with no time, so Fatti cuts at midnight.
    /// </summary>
    public DateTime Oggi => OggiFisso ?? DateTime.Today;

    public List<Medaglia> Medaglie() => RegoleTraguardi.Medaglie(Leggi(), Oggi);
    public Dictionary<string, double> Fatti() => RegoleTraguardi.Fatti(Leggi(), Oggi);

    /// <summary>Legge, cambia, controlla le soglie e salva: una cosa sola, sotto lo stesso blocco.</summary>
    public void Modifica(Action<DatiTraguardi> cambia, DateTime adesso)
    {
        Medaglia? nuova;
        lock (_lock)
        {
            // Se il file non si è potuto leggere bene non lo si scrive sopra: si perderebbero
            // la cronologia dei giorni e le medaglie ottenute.
            var r = Helpers.LetturaSicura.Leggi(_percorso, t => JsonSerializer.Deserialize<DatiTraguardi>(t), "traguardi");
            // Returns without calling cambia and without raising events, so that change is
            // dropped.
            if (!r.SiPuoScrivere) return;
            var d = r.Valore ?? new DatiTraguardi();
            d.Giorni ??= new List<GiornoTraguardi>();
            d.Ottenute ??= new Dictionary<string, Dictionary<string, string>>();
            d.DaAnnunciare ??= new List<string>();
            // Inizio is set once, at the first write.
            if (d.Inizio.Length == 0) d.Inizio = adesso.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            cambia(d);
            // Aggiorna is given the date only, so awards are stamped with the calendar day.
            d.DaAnnunciare.AddRange(RegoleTraguardi.Aggiorna(d, adesso.Date));
            // Il più importante da nominare, non il più vecchio: se ne aspetta uno da giorni
            // sotto uno appena vinto, si annuncia per primo quello di livello più alto.
            // E se ne nomina uno al giorno, non tutti quelli in attesa insieme.
            string oggi = adesso.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            nuova = null;
            // At most one announcement per calendar day; the rest stay queued for later days.
            if (d.DaAnnunciare.Count > 0 && d.UltimoAvviso != oggi)
            {
                // Highest level first, and among equal levels the most recently queued, by its
                // index.
                string scelta = d.DaAnnunciare.Select((x, i) => (x, i))
                    .OrderByDescending(p => RegoleTraguardi.LivelloDallaParola(p.x.Split('|')[1])).ThenByDescending(p => p.i).First().x;
                // The full Medaglia of that family is looked up; if it is missing nothing is
                // announced, though the entry is still removed.
                nuova = RegoleTraguardi.Medaglie(d, adesso.Date).FirstOrDefault(m => m.Id == scelta.Split('|')[0]);
                d.UltimoAvviso = oggi;
                d.DaAnnunciare.Remove(scelta);
            }
            // A failed save skips both events, since nothing new was stored.
            try { Helpers.AtomicFile.WriteAllText(_percorso, JsonSerializer.Serialize(d, Opzioni), true); }
            catch (Exception ex) { Log.Warn("traguardi", "salvataggio: " + ex.Message); return; }
        }
        // Handlers run outside the lock and their exceptions are swallowed, so a subscriber can
        // never break a write or call back into a deadlock.
        try { Cambiato?.Invoke(); } catch { }
        if (nuova != null) { try { MedagliaNuova?.Invoke(nuova); } catch { } }
    }

    /// <summary>La registrazione di un giorno: della salute resta il valore più basso, della
    /// temperatura il più alto, per il resto vale l'ultima lettura. I punti di ripristino
    /// nuovi si aggiungono al totale.</summary>
    public void Registra(LetturaTraguardi l, DateTime adesso)
    {
        // All of one reading goes through a single Modifica, so it is read, changed and saved
        // atomically.
        Modifica(d =>
        {
            var g = RegoleTraguardi.Oggi(d, adesso);
            // -1 in SaluteMin means not read yet, so the first reading sets it and later ones keep
            // the minimum.
            if (l.Punteggio >= 0) g.SaluteMin = g.SaluteMin < 0 ? l.Punteggio : Math.Min(g.SaluteMin, l.Punteggio);
            if (l.BackupOk >= 0) g.BackupOk = l.BackupOk;
            if (l.ErroriGravi >= 0) g.ErroriGravi = l.ErroriGravi;
            if (l.AggiornamentiInRitardo >= 0) g.AggiornamentiInRitardo = l.AggiornamentiInRitardo;
            // TempMax only rises during the day; a reading of 0 or below is ignored as unknown.
            if (l.Temperatura > 0) g.TempMax = Math.Max(g.TempMax, l.Temperatura);
            d.PuntiCreati += RegoleTraguardi.PuntiNuovi(d, l.PuntiDiRipristino, l.UltimoPunto);
        }, adesso);
    }

    /// <summary>Spazio liberato da una pulizia, in byte.</summary>
    public void SpazioLiberato(long byte_, DateTime adesso)
    {
        // Zero or negative amounts are ignored so the total never falls.
        if (byte_ <= 0) return;
        // Bytes to GiB, dividing by 1024³: 2147483648 bytes adds 2.0.
        Modifica(d => d.GbLiberati += byte_ / (1024.0 * 1024 * 1024), adesso);
    }

    /// <summary>Un'azione partita dal telefono e riuscita sul computer.</summary>
    public void AzioneDalTelefono(DateTime adesso)
        => Modifica(d => d.AzioniTelefono++, adesso);

    /// <summary>Un punto di ripristino creato di suo da BraleTra.</summary>
    public void PuntoCreato(DateTime adesso)
        => Modifica(d =>
        {
            // PuntiVisti is raised too, so Registra's next count does not count this point a
            // second time.
            d.PuntiCreati++;
            // Without a baseline yet (below 0), the next Registra reading sets it.
            if (d.PuntiVisti >= 0) d.PuntiVisti++;
            // La data va solo avanti: un orologio tirato indietro non la riporta indietro.
            string oggi = adesso.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (string.CompareOrdinal(oggi, d.UltimoPuntoVisto) > 0) d.UltimoPuntoVisto = oggi;
        }, adesso);
}

/// <summary>Il ponte per il resto del programma: chi avvia il servizio lo imposta, e gli
/// altri lo chiamano senza doversi occupare degli errori.</summary>
public static class Traguardi
{
    /// <summary>
    /// Null until startup sets it; every call below is then a no-op.
    /// </summary>
    public static TraguardiService? Attivo { get; set; }

    /// <summary>Il posto dove una misura viene sommata.</summary>
    public static void SpazioLiberato(long byte_)
    {
        // Any failure is only logged, so a cleanup never fails because of medals.
        try { Attivo?.SpazioLiberato(byte_, DateTime.Now); }
        catch (Exception ex) { Log.Warn("traguardi", "spazio: " + ex.Message); }
    }

    /// <summary>
    /// Call only after the phone action has succeeded on the computer.
    /// </summary>
    public static void AzioneDalTelefono()
    {
        try { Attivo?.AzioneDalTelefono(DateTime.Now); }
        catch (Exception ex) { Log.Warn("traguardi", "telefono: " + ex.Message); }
    }

    /// <summary>
    /// Call for points created by BraleTra itself; points made by Windows arrive through Registra.
    /// </summary>
    public static void PuntoCreato()
    {
        try { Attivo?.PuntoCreato(DateTime.Now); }
        catch (Exception ex) { Log.Warn("traguardi", "punto: " + ex.Message); }
    }
}
