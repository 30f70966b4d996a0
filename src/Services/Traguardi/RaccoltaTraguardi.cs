using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraleTra.Helpers;
using BraleTra.Models;

namespace BraleTra.Services.Traguardi;

/// <summary>
/// Il giro che raccoglie, di tanto in tanto, le letture per i traguardi: punteggio, backup,
/// aggiornamenti, punti di ripristino, temperatura ed errori gravi di oggi.
/// Il backup appena fatto si registra da fuori, con RegistraIlBackup.
/// </summary>
public sealed class RaccoltaTraguardi
{
    /// <summary>Quanto ci vuole, al minimo, tra un giro e l'altro.</summary>
    public static readonly TimeSpan TraUnGiroELAltro = TimeSpan.FromMinutes(5);

    /// <summary>Gli errori nei log si rileggono al massimo una volta l'ora, e di nuovo
    /// quando cambia il giorno.</summary>
    private static readonly TimeSpan TraUnaLetturaErroriELAltra = TimeSpan.FromHours(1);

    private readonly TraguardiService _traguardi;
    private readonly DiarioService _diario;
    private readonly BackupService _backup;
    private int _inCorso;
    private Timer _orologio;
    private Timer _rimando;
    private DateTime _ultimoGiro = DateTime.MinValue;
    private DateTime _ultimaLetturaErrori = DateTime.MinValue;
    private int _erroriDiOggi = -1;

    public RaccoltaTraguardi(TraguardiService traguardi, DiarioService diario, BackupService backup)
    {
        _traguardi = traguardi;
        _diario = diario;
        _backup = backup;
    }

    public TraguardiService Servizio { get => _traguardi; }

    public void Avvia()
    {
        Traguardi.Attivo = _traguardi;
        SaluteCorrente.OraCambiata += Giro;
        // Created stopped; Giro arms it as a one-shot whenever a round must be put off.
        _rimando = new Timer(_ => Giro(), null, Timeout.Infinite, Timeout.Infinite);
        // First round after two minutes, then every thirty; score changes can trigger extra rounds
        // in between.
        _orologio = new Timer(_ => Giro(), null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(30));
    }

    private void Giro()
    {
        // Un giro ogni cinque minuti al massimo: se e troppo presto, lo si rimanda.
        DateTime adesso = DateTime.Now;
        // Example: last round 2 minutes ago gives 3 minutes to wait; the first call, with
        // _ultimoGiro at MinValue, gives a negative wait and runs at once.
        TimeSpan aspetta = TraUnGiroELAltro - (adesso - _ultimoGiro);
        if (aspetta > TimeSpan.Zero)
        {
            // Un secondo in piu, perche il rimando cada dopo la soglia.
            _rimando?.Change(aspetta + TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
            return;
        }
        // Only one round runs at a time; a call arriving while one is busy retries in a minute
        // instead of being lost.
        if (Interlocked.Exchange(ref _inCorso, 1) == 1)
        {
            _rimando?.Change(TimeSpan.FromMinutes(1), Timeout.InfiniteTimeSpan);
            return;
        }
        // Set before the work starts, so a round that fails still counts towards the five-minute
        // spacing.
        _ultimoGiro = adesso;
        Task.Run(() =>
        {
            try
            {
                _traguardi.Registra(Leggi(DateTime.Now), DateTime.Now);
            }
            catch (Exception e)
            {
                Log.Warn("traguardi", "giro: " + e.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _inCorso, 0);
            }
        });
    }

    /// <summary>
    /// 1 se l'ultimo backup riuscito risale a meno di 48 ore fa, altrimenti 0.
    /// </summary>
    public static int BackupOk(StatoDelBackup b, DateTime adesso)
    {
        // A null state or no successful backup gives 0. Example: a backup 47.5 hours old gives 1,
        // one at 48 hours gives 0.
        if (b?.UltimoRiuscito is DateTime d && (adesso - d).TotalHours < RegoleTraguardi.OreBackup) return 1;
        return 0;
    }

    /// <summary>
    /// Registra subito il backup appena fatto, senza aspettare il prossimo giro.
    /// </summary>
    public static void RegistraIlBackup(StatoDelBackup b, DateTime adesso)
    {
        try
        {
            // Only BackupOk is set; the other fields keep the reading's starting values. Nothing
            // is recorded before Avvia has set the active service.
            Traguardi.Attivo?.Registra(new LetturaTraguardi { BackupOk = BackupOk(b, adesso) }, adesso);
        }
        catch (Exception e)
        {
            Log.Warn("traguardi", "backup appena fatto: " + e.Message);
        }
    }

    /// <summary>
    /// Raccoglie le letture di adesso: ogni parte che non si riesce a leggere resta al suo
    /// valore di partenza.
    /// </summary>
    public LetturaTraguardi Leggi(DateTime adesso)
    {
        LetturaTraguardi fotografia = new LetturaTraguardi();
        try
        {
            if (PunteggioDaRegistrare(SaluteCorrente.CeUnPunteggio, SaluteCorrente.Cose != null,
                SaluteCorrente.Quando, adesso))
                fotografia.Punteggio = SaluteCorrente.Punteggio;
        }
        catch
        {
        }
        try
        {
            fotografia.BackupOk = BackupOk(_backup.Stato(), adesso);
        }
        catch
        {
        }
        try
        {
            List<DiarioPoint> diario = _diario.Load();
            (int piu, int totale) = AggiornamentiQuadro.Windows(diario, -1);
            // A negative count leaves the field at its starting value. Updates are late only when
            // some are pending and the total is over 7.
            if (piu >= 0) fotografia.AggiornamentiInRitardo = piu > 0 && totale > 7 ? 1 : 0;
            // The diary is matched on the invariant yyyy-MM-dd form of today; the last entry for
            // the day wins.
            DiarioPoint ora = diario.LastOrDefault(p => p.Date == adesso.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (ora != null)
            {
                fotografia.PuntiDiRipristino = ora.RestorePoints;
                fotografia.UltimoPunto = ora.RestorePointLast ?? "";
                if (ora.CpuTemp > 0) fotografia.Temperatura = ora.CpuTemp;
            }
        }
        catch
        {
        }
        try
        {
            // Anche l'ultima lettura dell'hardware, se e di oggi: si tiene la temperatura piu alta.
            SystemSnapshot istantanea = HardwareMonitorService.UltimaLettura;
            float? cpu = istantanea?.Cpu?.TemperatureCelsius;
            // The hardware reading only raises the diary temperature, and only when it is from
            // today and positive.
            if (istantanea?.Timestamp.Date == adesso.Date && cpu is > 0)
                fotografia.Temperatura = Math.Max(fotografia.Temperatura, cpu.Value);
        }
        catch
        {
        }
        // The event log is costly to query: it is reread after an hour or when the day changes,
        // otherwise the cached count is reused.
        if (adesso - _ultimaLetturaErrori >= TraUnaLetturaErroriELAltra || _ultimaLetturaErrori.Date != adesso.Date)
        {
            _erroriDiOggi = ErroriGraviDiOggi(adesso);
            _ultimaLetturaErrori = adesso;
        }
        fotografia.ErroriGravi = _erroriDiOggi;
        return fotografia;
    }

    /// <summary>
    /// Il punteggio conta solo se c'e, se il conto e noto e se e stato calcolato oggi.
    /// </summary>
    public static bool PunteggioDaRegistrare(bool ceUnPunteggio, bool contoNoto, DateTime quando, DateTime adesso)
        => ceUnPunteggio && contoNoto && quando.Date == adesso.Date;

    /// <summary>
    /// Gli errori gravi di oggi nel registro di sistema: spegnimenti improvvisi, segnalazioni
    /// di crash, errori del disco e del file system.
    /// -1 se non si riesce a leggere.
    /// </summary>
    public static int ErroriGraviDiOggi(DateTime adesso)
    {
        try
        {
            // Example: at 09:30 the window is 34,200,000 ms back to midnight. At least 1 ms, so at
            // midnight exactly the query stays valid.
            long finoADesso = Math.Max(1L, (long)(adesso - adesso.Date).TotalMilliseconds);
            string interroga =
                "*[System[((Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41)"
                + " or EventID=1001"
                + " or (Provider[@Name='disk'] and EventID=7)"
                + " or (Provider[@Name='Ntfs' or @Name='Microsoft-Windows-Ntfs'] and EventID=55))"
                + " and TimeCreated[timediff(@SystemTime) <= " + finoADesso + "]]]";
            using EventLogReader letto = new EventLogReader(new EventLogQuery("System", PathType.LogName, interroga));
            int gravi = 0;
            // Counting stops at 1000 events, so a flooded log cannot stall the round.
            for (EventRecord evento = letto.ReadEvent(); evento != null && gravi < 1000; evento = letto.ReadEvent())
                using (evento)
                {
                    // Il 1001 conta solo se viene da chi segnala un crash del sistema.
                    if (evento.Id == 1001)
                    {
                        // Provider names are compared in lower case; a missing name excludes the
                        // event.
                        string tipo = (evento.ProviderName ?? "").ToLowerInvariant();
                        if (!tipo.Contains("bugcheck")
                            && !tipo.Contains("systemerrorreporting")
                            && !tipo.Contains("savedump"))
                            continue;
                    }
                    gravi++;
                }
            return gravi;
        }
        catch (Exception e)
        {
            Log.Warn("traguardi", "errori gravi non letti: " + e.Message);
            // -1 keeps "could not read" apart from a real count of zero.
            return -1;
        }
    }
}
