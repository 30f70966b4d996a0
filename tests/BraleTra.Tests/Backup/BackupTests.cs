/*
 * Runs the backup service for real against a temporary folder that holds a source tree
 * "Documenti", a destination "disco" and a data folder for saved settings and run history. Each
 * test builds a BackupService whose data folder comes from a delegate, writes files with set
 * timestamps, runs a backup and checks the copies, the persisted last result, the history and the
 * composed status. Other tests cover restoring a past backup by date, the status verdict worked
 * out from fixed dates without touching any disk, and the check that rejects a destination on a
 * disk that gives way.
 */
using BraleTra.Services;
using Xunit;

namespace BraleTra.Tests.Backup;

/// <summary>Il backup vero di una piccola cartella fatta qui, con impostazioni e storico in una cartella dati di prova.</summary>
public class BackupTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own new temp directory, so tests share no files; the three paths
    /// below are only names inside it and are not created here.
    /// </summary>
    private readonly string _cartella = Directory.CreateTempSubdirectory("backup").FullName;
    private string Dati => Path.Combine(_cartella, "dati");
    private string Origine => Path.Combine(_cartella, "Documenti");
    private string Destinazione => Path.Combine(_cartella, "disco");

    /// <summary>
    /// Removes the whole temp tree, including the copies, restores and data folder, after each
    /// test.
    /// </summary>
    public void Dispose() => Directory.Delete(_cartella, recursive: true);

    /// <summary>
    /// With rispecchia false the config is incremental only; with true IncrementalOnly is false,
    /// which the restore test relies on to drop deleted files from the copy. KeepVersions is on
    /// either way.
    /// </summary>
    private BackupConfig Impostazioni(bool rispecchia = false) => new()
    {
        TargetPath = Destinazione, Folders = new List<string> { Origine }, KeepVersions = true, IncrementalOnly = !rispecchia,
    };

    /// <summary>
    /// The write time is set after writing because writing the text would otherwise reset it to
    /// now; tests give past times so a later change can be seen as newer.
    /// </summary>
    private static void Scrivi(string file, string testo, DateTime quando)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, testo);
        File.SetLastWriteTimeUtc(file, quando);
    }

    [Fact]
    public void IlBackupCopiaLeCartelleEScriveEsitoEStorico()
    {
        Scrivi(Path.Combine(Origine, "lettera.txt"), "Cara zia", DateTime.UtcNow.AddDays(-2));
        Scrivi(Path.Combine(Origine, "Foto", "mare.jpg"), "onde", DateTime.UtcNow.AddDays(-2));
        // The service reads its data folder through this delegate, so a second instance built the
        // same way sees the same saved state.
        var servizio = new BackupService(() => Dati);
        var cfg = Impostazioni();
        // The check further down reads the result back through a fresh BackupService, so it proves
        // what was persisted rather than what sits in memory.
        servizio.SalvaAsync(cfg).Wait();

        Assert.True(servizio.RunFileBackupNow(cfg, null, null, null, "app"));

        // The copy lands under PcBackupRoot in a folder named after the source's last segment and
        // keeps the relative tree, as "Foto/mare.jpg" shows.
        var copia = Path.Combine(servizio.PcBackupRoot(cfg), "Documenti");
        Assert.Equal("Cara zia", File.ReadAllText(Path.Combine(copia, "lettera.txt")));
        Assert.Equal("onde", File.ReadAllText(Path.Combine(copia, "Foto", "mare.jpg")));
        var letta = new BackupService(() => Dati).Load();
        Assert.StartsWith("ok", letta.LastResult);
        Assert.NotNull(letta.UltimoRiuscitoUtc);
        var corsa = Assert.Single(servizio.Storico());
        // One run gives exactly one history entry, with both files counted as copied.
        Assert.Equal(("ok", 2), (corsa.Esito, corsa.Copiati));
        var stato = servizio.Stato();
        Assert.False(stato.MaiFatto);
        Assert.Equal("ok", stato.Esito);

        // Il secondo giro non ricopia quel che non è cambiato.
        Assert.True(servizio.RunFileBackupNow(cfg, null, null, null, "orario"));
        // On the second run neither file changed, so 0 are copied; [^1] takes the newest history
        // entry.
        Assert.Equal(0, servizio.Storico()[^1].Copiati);
        // Only after the run labelled "orario" does the status report an automatic start time.
        Assert.NotNull(servizio.Stato().AutomaticoUltimaPartenza);
    }

    [Fact]
    public void UnGiornoDiBackupSiRimetteComEra()
    {
        var file = Path.Combine(Origine, "conti.txt");
        Scrivi(file, "gennaio", DateTime.UtcNow.AddDays(-3));
        Scrivi(Path.Combine(Origine, "via.txt"), "da togliere", DateTime.UtcNow.AddDays(-3));
        var servizio = new BackupService(() => Dati);
        // Mirror mode, so a file removed from the source must also leave the copy.
        var cfg = Impostazioni(rispecchia: true);
        Assert.True(servizio.RunFileBackupNow(cfg, null, null, null, "app"));
        var radice = servizio.PcBackupRoot(cfg);
        Thread.Sleep(1100);   // due backup, due stampi al secondo
        // New content and a newer time than the first run, so the second run sees the file as
        // changed.
        Scrivi(file, "febbraio!", DateTime.UtcNow.AddDays(-1));
        File.Delete(Path.Combine(Origine, "via.txt"));
        Assert.True(servizio.RunFileBackupNow(cfg, null, null, null, "app"));

        // Rispecchiata: quel che non c'è più esce dalla copia, ma resta fra le versioni.
        Assert.False(File.Exists(Path.Combine(radice, "Documenti", "via.txt")));
        // Two runs give two restorable moments; the test takes the last element as the first run,
        // whose conti.txt still reads "gennaio".
        var giorni = RipristinoPerData.Giorni(radice);
        Assert.Equal(2, giorni.Count);
        var primo = giorni[^1];
        var voci = RipristinoPerData.ElencoDel(radice, primo.Stampo);
        var arrivo = Path.Combine(_cartella, "rimessi");
        // Restoring to a separate folder brings back both files, including via.txt, which the
        // mirror no longer holds but the kept versions still do.
        var esito = RipristinoPerData.Rimetti(radice, primo.Stampo, voci, arrivo, null);
        Assert.Equal((2, 0), (esito.Rimessi, esito.NonDisponibili));
        Assert.Equal("gennaio", File.ReadAllText(Path.Combine(arrivo, "Documenti", "conti.txt")));
        Assert.Equal("da togliere", File.ReadAllText(Path.Combine(arrivo, "Documenti", "via.txt")));

        // Al loro posto: il file cambiato torna com'era solo se lo si chiede, e quello di adesso si mette da parte.
        var origini = servizio.OriginiDellaCopia(cfg);
        // The preview compares the snapshot entries with their original locations: via.txt is
        // missing (1) and conti.txt differs (1).
        var piano = RipristinoPerData.Anteprima(voci, origini);
        Assert.Equal((1, 1), (piano.Mancanti, piano.Diversi));
        var sostituiti = Path.Combine(_cartella, "sostituiti");
        // With true, the differing file is overwritten: 2 files come back, 1 replaced, and the
        // current version is moved under "sostituiti" with its "Documenti" path kept.
        var alPosto = RipristinoPerData.RimettiAlPosto(radice, primo.Stampo, voci, origini, true, sostituiti, null);
        Assert.Equal((2, 1), (alPosto.Rimessi, alPosto.Sostituiti));
        Assert.Equal("gennaio", File.ReadAllText(file));
        Assert.Equal("febbraio!", File.ReadAllText(Path.Combine(sostituiti, "Documenti", "conti.txt")));
    }

    [Fact]
    public void SenzaDestinazioneIlBackupNonRiesceEDiceIlPerche()
    {
        Scrivi(Path.Combine(Origine, "a.txt"), "a", DateTime.UtcNow);
        var servizio = new BackupService(() => Dati);
        var cfg = Impostazioni();
        // An empty destination must make the run fail.
        cfg.TargetPath = "";
        Assert.False(servizio.RunFileBackupNow(cfg, null, null, null, "app"));
        // The failure is persisted as "fail|" followed by a detail, the same shape as the "ok|"
        // result used below.
        Assert.StartsWith("fail|", new BackupService(() => Dati).Load().LastResult);
        Assert.Equal("fail", servizio.Stato().Esito);
        Assert.NotEmpty(servizio.LastRunErrorDetail);
    }

    [Fact]
    public void IlGiudizioDelBackupSegueLeDate()
    {
        // A fixed local time keeps every age deterministic; stored fields are UTC, so each derived
        // date goes through ToUniversalTime.
        var adesso = new DateTime(2025, 3, 20, 10, 0, 0);
        var impostato = new BackupConfig { TargetPath = "E:\\Backup", Folders = { "C:\\Dati" }, ConfiguratoDaUtc = adesso.AddDays(-5).ToUniversalTime() };
        // No run yet: MaiFatto, and configured 5 days ago without any success, so
        // MaiRiuscitoDaConfigurato holds.
        var mai = StatoDelBackup.Componi(impostato, null, null, null, "", "", false, adesso);
        Assert.True(mai.MaiFatto);
        Assert.True(mai.MaiRiuscitoDaConfigurato(adesso));

        impostato.ConfiguratoDaUtc = adesso.AddDays(-30).ToUniversalTime();
        // Configured 30 days ago, last success 20 days ago: no longer "never succeeded", but old,
        // with exactly 20 days counted.
        impostato.LastRunUtc = impostato.UltimoRiuscitoUtc = adesso.AddDays(-20).ToUniversalTime();
        impostato.LastResult = "ok|";
        var vecchio = StatoDelBackup.Componi(impostato, null, null, null, "", "", false, adesso);
        Assert.False(vecchio.MaiRiuscitoDaConfigurato(adesso));
        Assert.True(vecchio.Vecchio(adesso));
        Assert.Equal(20, vecchio.GiorniDallUltimoRiuscito(adesso));

        // Un altro programma con una copia più recente protegge i dati; BraleTra, fermo da 20 giorni, è in difetto.
        var altro = new AltroBackup { Nome = "Cobian", UltimaRiuscita = adesso.AddDays(-1) };
        // The other program succeeded 1 day ago, so the data count as protected and the verdict is
        // no longer old, yet BraleTra, still 20 days behind, is flagged.
        var altrove = StatoDelBackup.Componi(impostato, null, null, altro, "", "", false, adesso);
        Assert.True(altrove.ProtettoAltrove);
        Assert.True(altrove.BraleTraInDifetto(adesso));
        Assert.False(altrove.Vecchio(adesso));
    }

    [Fact]
    public void UnDiscoCheCedeNonEUnaDestinazioneAncheSeTieneLeCartelle()
    {
        // The same set is passed for both drive lists; with "E:" in it, a target and a folder both
        // on E: are rejected with a message.
        var cede = new HashSet<string> { "E:" };
        var esito = PassiDelBackup.Controlla("E:\\Backup", new[] { "E:\\Foto" }, cede, cede);
        Assert.False(esito.Valida);
        Assert.NotEmpty(esito.Problema);
    }
}
