/*
 * Caches one snapshot of ten newer readings, built from a MisureControllo, and hands it out while
 * it is younger than six hours. Correnti returns the cached snapshot or runs a blocking read,
 * while LeggiInSottofondo starts the same read on the thread pool and reuses a task that is still
 * running. LeggiOra takes a second lock so only one read runs at a time. It reads each source
 * separately, logs any failure and stores the result through Ricorda. _serratura guards _ultime
 * and _inLettura, and Dimentica clears the cache so the next request reads again.
 */
namespace BraleTra.Services;

/// <summary>
/// Le letture dei mondi nuovi messe in una sola cosa, cosi una sola strada le rifa tutte.
/// L'ultima lettura si ricorda per sei ore; la lettura vera si fa una alla volta, anche in sottofondo.
/// </summary>
public sealed class LettureNuove
{
    /// <summary>
    /// When false, LeggiOra and LeggiInSottofondo do nothing, so Correnti can only return what is
    /// already cached, or null.
    /// </summary>
    public static bool LeggiDalVero = true;
    public static readonly TimeSpan Validita = TimeSpan.FromHours(6);
    static readonly object _serratura = new();
    /// <summary>
    /// Held for a whole read and kept apart from _serratura, so other threads can still check the
    /// cache while a read is running.
    /// </summary>
    static readonly object _unaAllaVolta = new();
    static LettureNuove? _ultime;
    static Task? _inLettura;

    public FattiCopie? Copie { get; set; }
    public FattiFirewall? Firewall { get; set; }
    public FattiTipoDiRete? TipoDiRete { get; set; }
    public FattiAccessoRemoto? AccessoRemoto { get; set; }
    public FattiSmb1? Smb1 { get; set; }
    public FattiPasswordDiAccesso? Password { get; set; }
    public FattiBrowserImposto? Browser { get; set; }
    public FattiDischi? Dischi { get; set; }
    public FattiTestMemoria? TestMemoria { get; set; }
    public FattiDns? Dns { get; set; }
    public DateTime Quando { get; set; } = DateTime.Now;

    /// <summary>Le letture nuove contenute nelle misure, o null se non ce n'e nessuna.</summary>
    public static LettureNuove? DaMisure(MisureControllo? m)
    {
        if (m == null) return null;
        var l = new LettureNuove
        {
            Quando = m.Quando,
            Copie = m.Copie,
            Firewall = m.Firewall,
            TipoDiRete = m.TipoDiRete,
            AccessoRemoto = m.AccessoRemoto,
            Smb1 = m.Smb1,
            Password = m.Password,
            Browser = m.Browser,
            Dischi = m.Dischi,
            TestMemoria = m.TestMemoria,
            Dns = m.Dns,
        };
        // Returns null when every reading is null, for example a measurement with only Quando set,
        // so Ricorda keeps the older snapshot.
        if (l.Copie != null || l.Firewall != null || l.TipoDiRete != null || l.AccessoRemoto != null ||
            l.Smb1 != null || l.Password != null || l.Browser != null || l.Dischi != null ||
            l.TestMemoria != null || l.Dns != null)
            return l;
        return null;
    }

    public static void Ricorda(MisureControllo? m)
    {
        var l = DaMisure(m);
        if (l == null) return;
        lock (_serratura) _ultime = l;
    }

    /// <summary>L'ultima lettura, se non e piu vecchia della validita.</summary>
    public static LettureNuove? SeGiaLette(DateTime adesso)
    {
        // Age counts from the measurement's Quando: with Quando at 08:00, a check at 13:59 returns
        // the snapshot, and a check at 14:00 equals Validita and returns null.
        lock (_serratura)
            return _ultime != null && adesso - _ultime.Quando < Validita ? _ultime : null;
    }

    public static LettureNuove? Correnti(BackupService? backup)
    {
        var l = SeGiaLette(DateTime.Now);
        if (l != null) return l;
        LeggiOra(backup);
        // Checks the cache again instead of trusting LeggiOra; the result is still null if
        // LeggiDalVero is false or every reading failed.
        return SeGiaLette(DateTime.Now);
    }

    public static Task LeggiInSottofondo(BackupService? backup)
    {
        if (!LeggiDalVero) return Task.CompletedTask;
        lock (_serratura)
        {
            // A caller who arrives while a read is running gets that same task instead of starting
            // a second read.
            if (_inLettura != null && !_inLettura.IsCompleted) return _inLettura;
            _inLettura = Task.Run(() => LeggiOra(backup));
            return _inLettura;
        }
    }

    static void LeggiOra(BackupService? backup)
    {
        if (!LeggiDalVero) return;
        // Falls back to the service container; if no BackupService is found there, the copie
        // reading is skipped.
        backup ??= App.Services?.GetService(typeof(BackupService)) as BackupService;
        lock (_unaAllaVolta)
        {
            // Checks again once the lock is held, so a caller who waited behind another read gets
            // the fresh snapshot without reading twice.
            if (SeGiaLette(DateTime.Now) != null) return;
            // Quando is taken before reading, so the six hours of validity count from the start of
            // the read.
            var m = new MisureControllo { Quando = DateTime.Now };
            // Each reading has its own try, so a failure leaves only that field null and the rest
            // are still read.
            try { if (backup != null) m.Copie = CopiaDeiFile.Leggi(backup); }
            catch (Exception ex) { Log.Warn("punteggio", $"copie: {ex.Message}"); }
            try { m.Firewall = ProtezioneDiBase.LeggiFirewall(true); }
            catch (Exception ex) { Log.Warn("punteggio", $"firewall: {ex.Message}"); }
            try { m.TipoDiRete = new MondoTipoDiReteVero().Leggi(); }
            catch (Exception ex) { Log.Warn("punteggio", $"rete: {ex.Message}"); }
            try { m.AccessoRemoto = new MondoAccessoRemotoVero().Leggi(); }
            catch (Exception ex) { Log.Warn("punteggio", $"remoto: {ex.Message}"); }
            try { m.Smb1 = new MondoSmb1Vero().Leggi(); }
            catch (Exception ex) { Log.Warn("punteggio", $"smb1: {ex.Message}"); }
            try { m.Password = new MondoPasswordDiAccessoVero().Leggi(); }
            catch (Exception ex) { Log.Warn("punteggio", $"password: {ex.Message}"); }
            try { m.Browser = new MondoBrowserImpostoVero().Leggi(); }
            catch (Exception ex) { Log.Warn("punteggio", $"browser: {ex.Message}"); }
            try { m.Dischi = new MondoDischiVero().Leggi(); }
            catch (Exception ex) { Log.Warn("punteggio", $"dischi: {ex.Message}"); }
            try { m.TestMemoria = new MondoTestMemoriaVero().Leggi(); }
            catch (Exception ex) { Log.Warn("punteggio", $"memoria: {ex.Message}"); }
            try { m.Dns = new MondoDnsVero().Leggi(); }
            catch (Exception ex) { Log.Warn("punteggio", $"dns: {ex.Message}"); }
            // If every reading failed, Ricorda stores nothing and the previous snapshot, if any,
            // stays cached.
            Ricorda(m);
        }
    }

    public static void Dimentica()
    {
        lock (_serratura) _ultime = null;
    }
}
