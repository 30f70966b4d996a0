/*
 * Checks the assistant engine's answers to Italian phrases: MotoreCervello is built with an
 * in-memory profile and action log, and each test feeds it text through Ascolta and checks the
 * intent, skill id or text. Some tests go on to run the chosen skill: Preparami opens a session
 * against AttrezziDiProva, a fake computer, and AvanzaAsync moves it forward, with the cleanup
 * step waiting for consent. The backup test keeps one engine across several phrases, because the
 * procedure's state carries from one Ascolta to the next. The rest call the calculator, the phrase
 * recognizers and the normal-values helper directly on normalized text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraleTra.Cervello;
using BraleTra.Cervello.Momento;
using Xunit;

namespace BraleTra.Tests.Cervello;

/// <summary>
/// Le risposte dell'assistente, attraverso il MotoreCervello come lo costruisce ServiceConfig
/// (il registro degli skill di serie); il profilo, il registro delle azioni e gli attrezzi sono
/// mondi di prova, perché il motore li prende come interfacce.
/// </summary>
public class AssistenteTests
{
    /// <summary>
    /// A new engine per call, so no conversation state carries between tests; the first argument is
    /// null.
    /// </summary>
    private static MotoreCervello Motore() => new(null, new ArchivioProfiloMemoria(), new RegistroAzioniMemoria());

    [Fact]
    public void UnSalutoHaUnaRispostaSociale()
    {
        var r = Motore().Ascolta("ciao");
        Assert.Equal(Intenti.Saluto, r.Intento);
        Assert.False(string.IsNullOrWhiteSpace(r.Testo));
    }

    [Fact]
    public void UnContoLoFaLaCalcolatrice()
    {
        // 23 + 19 = 42, which has to appear in the answer text.
        var r = Motore().Ascolta("quanto fa 23 più 19");
        Assert.Contains("42", r.Testo);
    }

    [Fact]
    public void LaCalcolatriceFaSoloIContiCheSaFare()
    {
        // Percent of: 20% of 150 = 30; units: 2048 MB / 1024 = 2 GB; dividing by zero yields NaN
        // rather than null or an exception.
        Assert.Equal(42, Calcolatrice.Prova("quant'è 23 più 19")!.Valore);
        Assert.Equal(30, Calcolatrice.Prova("il 20 per cento di 150")!.Valore);
        Assert.Equal(2, Calcolatrice.Prova("2048 mb in gb")!.Valore);
        Assert.True(double.IsNaN(Calcolatrice.Prova("5 diviso 0")!.Valore));
        // Una frase qualsiasi con dei numeri dentro non è un conto.
        Assert.Null(Calcolatrice.Prova("ho 2 dischi e 3 chiavette"));
        // A square root is recognized as a calculation beyond what the calculator does, not as
        // plain text.
        Assert.True(Calcolatrice.OltreIlMioConto("radice quadrata di 16"));
    }

    [Fact]
    public void IlBackupImpostatoAParoleSiAttivaSoloAlSiDelRiepilogo()
    {
        // One engine for the whole dialog; each Ascolta moves the backup procedure one step on.
        var motore = Motore();
        var modi = motore.Ascolta("impostami il backup");
        // Picks the offered mode whose phrase is FraseFalloTu and says it back, as a user choosing
        // it would.
        motore.Ascolta(Assert.Single(modi.Modi, m => m.Frase == ModiDelBackup.FraseFalloTu).Frase);
        // Destination first, then folders split on ";" into two entries, then the time.
        motore.Ascolta(@"E:\Copie");
        motore.Ascolta(@"C:\Lavoro; C:\Foto");
        // Giving the time only reaches the summary; activation comes just with the yes that
        // follows it.
        Assert.False(motore.Ascolta("21:30").AttivaBackup);
        Assert.True(motore.Ascolta("va bene").AttivaBackup);

        // Quello che si è detto è quello che l'attivatore riceve.
        var cfg = motore.Procedura.Configurazione();
        // The configuration holds exactly what was said: "21:30" becomes hour 21, minute 30, and
        // the backup is enabled.
        Assert.Equal(@"E:\Copie", cfg.TargetPath);
        Assert.Equal(new[] { @"C:\Lavoro", @"C:\Foto" }, cfg.Folders);
        Assert.Equal((21, 30, true), (cfg.Hour, cfg.Minute, cfg.Enabled));

        // Senza l'attività pianificata non è attivo: la procedura resta al riepilogo.
        motore.Procedura.Conferma(new BraleTra.Services.EsitoBackup { DestinazioneOk = true, ConfigurazioneSalvata = true });
        // A saved config on a valid destination is not enough: without AttivitaCreata the
        // procedure stays at the summary.
        Assert.Equal(PassoBackup.Riepilogo, motore.Procedura.Passo);
        // With the scheduled task created, the procedure ends and sends the user to the "backup"
        // screen.
        var fatta = motore.Procedura.Conferma(new BraleTra.Services.EsitoBackup { DestinazioneOk = true, ConfigurazioneSalvata = true, AttivitaCreata = true });
        Assert.False(motore.Procedura.InCorso);
        Assert.Equal("backup", fatta.Schermata);
    }

    [Fact]
    public void ConfermareIlBackupAutomaticoNonLoSpegne()
    {
        // A phrase with "conferma" and "backup automatico" must not be routed to the skill that
        // switches it off.
        Assert.NotEqual("backup-automatico-off", Motore().Ascolta("conferma il backup automatico").Skill);
    }

    [Fact]
    public void UnProgrammaBloccatoNonPortaAlTestDellaMemoria()
    {
        // Both recognizers take normalized text; a frozen program, even with a restart mentioned,
        // must not lead to the memory test.
        Assert.NotEqual("memoria", SkillRiparazioni.IdDallaFrase(Testo.Normalizza("il programma si è bloccato")));
        Assert.NotEqual("memoria.test-al-riavvio",
            CureAParole.Riconosci(Testo.Normalizza("il programma si è bloccato, ho provato a riavviarlo")).Cura);
    }

    [Fact]
    public void UnaDomandaFuoriTemaNonDiventaUnaRisposta()
    {
        // An off-topic question is marked out of scope and not understood, with an empty skill, so
        // no skill gets started.
        var r = Motore().Ascolta("mi consigli un buon film da vedere stasera?");
        Assert.Equal(Intenti.FuoriAmbito, r.Intento);
        Assert.True(r.NonHoCapito);
        Assert.Equal("", r.Skill);
    }

    [Fact]
    public void UnaDomandaSulloStatoRaccontaLeSegnalazioniMostrate()
    {
        var motore = Motore();
        // The engine reads the shown alerts through this delegate when asked; the first one
        // carries the word "disco" so a question about the disk can pick it out.
        motore.SegnalazioniMostrate = () => new[]
        {
            new SegnalazioneMostrata("Spazio sul disco", true, "restano 3 GB liberi", Parole: new[] { "disco" }),
            new SegnalazioneMostrata("Punti di ripristino", false, "non ce n'è nessuno"),
        };
        // A general status question lists every shown alert in Dettagli, each starting with its
        // title.
        var tutte = motore.Ascolta("perché lo stato è arancione?");
        Assert.Contains(tutte.Dettagli, d => d.StartsWith("Spazio sul disco"));
        Assert.Contains(tutte.Dettagli, d => d.StartsWith("Punti di ripristino"));

        // A question that names the disk answers with just the matching alert, starting with its
        // title and including its detail.
        var una = motore.Ascolta("cosa devo fare per l'avviso del disco?");
        Assert.StartsWith("Spazio sul disco", una.Testo);
        Assert.Contains("3 GB", una.Testo);
    }

    [Fact]
    public async Task UnaDomandaSulloSpazioLoMisuraAdesso()
    {
        var motore = Motore();
        // The answer starts the skill at once; running it with FraseSkill finishes in one step,
        // and the fake's 12 GB free must appear in a successful result.
        var r = motore.Ascolta("quanto spazio libero ho sul disco?");
        Assert.True(r.AvviaSubito);
        var tappa = await motore.Preparami(r.Skill, new AttrezziDiProva(), frase: r.FraseSkill).AvanzaAsync();
        Assert.True(tappa.Finita);
        Assert.Contains(tappa.Esiti, e => e.Riuscita && (e.Racconto + e.Fatto).Contains("12"));
    }

    [Fact]
    public void LaStessaDomandaDueVolteHaLaStessaRisposta()
    {
        var motore = Motore();
        // Asking twice on the same engine gives the same intent and the same text.
        var prima = motore.Ascolta("quanto spazio libero ho sul disco?");
        var seconda = motore.Ascolta("quanto spazio libero ho sul disco?");
        Assert.Equal(prima.Intento, seconda.Intento);
        Assert.Equal(prima.Testo, seconda.Testo);
    }

    [Fact]
    public async Task UnaDomandaSuUnImpostazioneLeggeComeStaAdesso()
    {
        var motore = Motore();
        var mondo = new AttrezziDiProva();
        var r = motore.Ascolta("com'è impostato il tema?");
        Assert.Equal("stato-impostazioni", r.Skill);
        Assert.True(r.AvviaSubito);

        // The reading finishes in one step with a single successful result.
        var tappa = await motore.Preparami(r.Skill, mondo, frase: r.FraseSkill).AvanzaAsync();
        Assert.True(tappa.Finita);
        var esito = Assert.Single(tappa.Esiti);
        Assert.True(esito.Riuscita);
        // The fake reports tema = "dark"; the text must hold the display name MappaImpostazioni
        // gives that value, not the raw value.
        Assert.Contains(MappaImpostazioni.NomeDelValore(MappaImpostazioni.Trova("tema"), "dark"), esito.Racconto);
    }

    [Fact]
    public async Task UnOrdineFaPartireLoSkillCheSiFermaPrimaDiCancellare()
    {
        var motore = Motore();
        var mondo = new AttrezziDiProva();
        var r = motore.Ascolta("pulisci il disco");
        Assert.Equal("pulizia", r.Skill);

        var sessione = motore.Preparami(r.Skill, mondo, frase: r.FraseSkill);
        // The first step only measures and then waits for consent; the fake's list of cleaned
        // categories is still empty.
        var guardata = await sessione.AvanzaAsync();
        // Il passo verde guarda, quello giallo aspetta il sì: niente è stato cancellato.
        Assert.True(guardata.InAttesa);
        Assert.Empty(mondo.Pulite);

        // With consent the session finishes without failing and cleans "File temporanei" only;
        // "Cestino" is marked Irreversibile and is left out even though it is among the default
        // choices.
        var fatta = await sessione.AvanzaAsync(consenso: true);
        Assert.True(fatta.Finita);
        Assert.False(fatta.Fallita);
        Assert.Equal(new[] { "File temporanei" }, mondo.Pulite);
        // La categoria che non si recupera resta fuori.
        Assert.DoesNotContain("Cestino", mondo.Pulite);
    }

    [Fact]
    public async Task UnPassoCheSiRompeFermaLoSkillAncheColSiGiaDato()
    {
        // MisuraRotta makes the measurement throw IOException; even with consent given up front
        // the session fails with one failed result and nothing cleaned.
        var mondo = new AttrezziDiProva { MisuraRotta = true };
        var tappa = await Motore().Preparami("pulizia", mondo, frase: "pulisci il disco").AvanzaAsync(consenso: true);
        Assert.True(tappa.Fallita);
        Assert.False(Assert.Single(tappa.Esiti).Riuscita);
        Assert.Empty(mondo.Pulite);
    }

    /// <summary>Gli attrezzi di un computer di prova: uno spazio da pulire e il tema scuro.</summary>
    private sealed class AttrezziDiProva : IAttrezzi
    {
        /// <summary>
        /// Records the category names passed to each cleanup, so tests can see what would have been
        /// deleted.
        /// </summary>
        public List<string> Pulite { get; } = new();
        /// <summary>
        /// Free space starts at 10 GB and grows by 3 with every cleanup.
        /// </summary>
        private double _liberi = 10;

        public List<StatoImpostazione>? LeggiImpostazioni() => new()
        {
            new StatoImpostazione { Chiave = "tema", Valore = "dark" },
            new StatoImpostazione { Chiave = "lingua", Valore = "it" },
        };
        /// <summary>
        /// Every change request is refused, with no doubt reported.
        /// </summary>
        public bool CambiaImpostazione(string chiave, string valore, out string? dubbio) { dubbio = null; return false; }

        public bool MisuraRotta { get; init; }

        /// <summary>
        /// 3L &lt;&lt; 30 is 3 GiB of temporary files and 1L &lt;&lt; 30 is 1 GiB in the bin, 4 GiB
        /// in all; with MisuraRotta it throws instead.
        /// </summary>
        public RilevazionePulizia? MisuraPulizia(CancellationToken annulla) => MisuraRotta ? throw new System.IO.IOException("disco non leggibile") : new RilevazionePulizia
        {
            Riuscita = true,
            BytePredefiniti = 3L << 30,
            ByteCestino = 1L << 30,
            ByteTotaleComeSchermata = 4L << 30,
            Categorie =
            {
                new VoceCategoria { Nome = "File temporanei", Byte = 3L << 30, NelleSceltePredefinite = true },
                new VoceCategoria { Nome = "Cestino", Byte = 1L << 30, NelleSceltePredefinite = true, Irreversibile = true },
            },
        };
        /// <summary>
        /// Whatever categories arrive, it reports 3 GiB freed and 120 files deleted, and adds 3 to
        /// the free GB.
        /// </summary>
        public EsitoPulizia? EseguiPulizia(List<string> categorie, CancellationToken annulla)
        {
            Pulite.AddRange(categorie);
            _liberi += 3;
            return new EsitoPulizia { Riuscita = true, ByteLiberati = 3L << 30, ByteTolti = 3L << 30, FileCancellati = 120 };
        }
        public double GbLiberiDiSistema() => _liberi;

        /// <summary>
        /// Most members below answer null, false or empty text, since these tests don't use them.
        /// </summary>
        public SchedaCura? SchedaDellaCura(string chiave) => null;
        public DiagnosiDelDottore? DiagnosiDottore(string id) => null;
        public bool EseguiRisoluzione(string chiave) => false;
        public bool EseguiRiparazione(string id) => false;
        public bool UltimaCuraAnnullabile(string chiave) => false;
        public bool AnnullaCura(string idVoce, out string dettaglio) { dettaglio = ""; return false; }
        public string? UltimoEsitoRiparazione => "";
        public string? UltimaVoceCuraId => "";
        public bool UltimoEsitoSoloAperta => false;
        public bool UltimoEsitoServeRiavvio => false;
        public bool ServonoPermessiDiAmministratore() => false;
        /// <summary>
        /// The measurements give 12 GB free of 240: the 12 the space test looks for.
        /// </summary>
        public MisureAdesso? LeggiMisure(Misure sensori) => new() { SpazioGbLiberi = 12, SpazioGbTotali = 240 };
        public List<(string, string)>? LeggiHardware(string chiave) => null;
        public DriverLetti? LeggiDriver() => null;
        public bool ApriPaginaDriver(string pagina) => false;
        public FinestraOsservata? OsservaIlMomento(int secondi, IProgress<string> parlo, CancellationToken annulla) => null;
        public void RicordaIlMomento(VerdettoMomento verdetto, FinestraOsservata finestra) { }
        public List<FileGrande>? FileGrandi(int quanti, CancellationToken annulla) => null;
        public RilevazioneDoppioni? CercaDoppioni(int gruppi, CancellationToken annulla) => null;
        public RilevazioneCestino? GuardaNelCestino(CancellationToken annulla) => null;
        public RilevazioneResidui? CercaResidui(CancellationToken annulla) => null;
        public EsitoResidui? RimuoviResidui(List<string> percorsi) => null;
        public EsitoCopiaRegistro? BackupDelRegistro() => null;
        public List<VoceProgramma>? LeggiProgrammi() => null;
        public (bool Ok, string Messaggio) Disinstalla(string nome) => (false, "");
        public bool WingetDisponibile() => false;
        public List<VoceAggiornamento>? AggiornamentiDisponibili() => null;
        public string? AggiornaTutto() => null;
        public bool ApriWindowsUpdate() => false;
        public List<VoceProcesso>? LeggiProcessi() => null;
        public bool ChiudiProcesso(int pid, string nome, out string errore) { errore = ""; return false; }
        public List<VoceOttimizzazione>? LeggiOttimizzazioni() => null;
        public EsitoOttimizzazione? EseguiOttimizzazione(Action<string> passo) => null;
        /// <summary>
        /// -1 for both counts: no startup data.
        /// </summary>
        public (int Totale, int Abilitati) ContoAvvio() => (-1, -1);
        public List<string>? LeggiAvvio() => null;
        public ProfiloEnergia? LeggiProfiloEnergia() => null;
        public StatoGioco? LeggiStatoGioco() => null;
        public bool ModalitaGioco(bool attiva) => false;
        public StatoBackup? LeggiStatoBackup() => null;
        public bool SpegniBackupAutomatico() => false;
        public string ProtezioneDelSistema() => "";
        /// <summary>
        /// The restore point is reported as never attempted, not as failed.
        /// </summary>
        public EsitoPunto CreaPunto(string nome) => new() { NonTentato = true };
        public string CreaReport() => "";
    }

    [Fact]
    public void IlValoreNormaleNonVedeLaRamDentroProgramma()
    {
        // "la ram al 80%" is recognized as ram-quanta, while "programma", which contains the
        // letters "ram", must match nothing.
        Assert.Equal("ram-quanta", ValoriNormali.Riconosci(Testo.Normalizza("la ram al 80% è normale?"))?.Chiave);
        Assert.Null(ValoriNormali.Riconosci(Testo.Normalizza("è normale che il programma si blocchi?")));
    }
}
