using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Models;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;
using Xunit;

namespace BraleTra.Tests.Services;

/// <summary>Le regole che i servizi decidono senza Windows: aggiornamenti, aree, scheda tecnica, letture, misure.</summary>
public class ServiziTests
{
    [Fact]
    public void LaVersioneNuovaCeSoloSePiuAltaEConDoveScaricarla()
    {
        // The version "9.2" sits above 9.1.4 and the answer carries a download address, so it is
        // offered.
        const string json = "{\"version\":\"9.2\",\"notes\":\"novità\",\"url\":\"https://x/setup.exe\",\"sha256\":\"AB\"}";
        var nuova = AppUpdateService.Leggi(json, "9.1.4");
        Assert.False(nuova.CheckFailed);
        Assert.True(nuova.Available);
        Assert.Equal("https://x/setup.exe", nuova.DownloadUrl);

        Assert.False(AppUpdateService.Leggi(json, "9.2.0").Available);             // «9.2» e «9.2.0» sono la stessa
        Assert.False(AppUpdateService.Leggi("{\"version\":\"9.3\"}", "9.2.0").Available); // senza indirizzo non si offre
        // A reply that is not JSON is reported as an invalid answer, not as "no new version".
        Assert.Equal(EsitoControllo.RispostaNonValida, AppUpdateService.Leggi("<html>", "9.2.0").Esito);
    }

    [Fact]
    public void LInstallazioneAutomaticaNonArrivataSiDiceQuellaArrivataNo()
    {
        // The installed version differs from the one the automatic install aimed at, so the
        // sentence names it. A match, or no target at all, gives an empty string.
        Assert.Contains("9.2.0", AppUpdateService.FraseDellUltimaInstallazione("9.2.0", 2, "9.1.4"));
        Assert.Equal("", AppUpdateService.FraseDellUltimaInstallazione("9.2.0", 1, "9.2.0"));
        Assert.Equal("", AppUpdateService.FraseDellUltimaInstallazione("", 0, "9.1.4"));
    }

    [Fact]
    public void LeAreeEscluseSiSalvanoInOrdineELUltimaCheContaNonSiEsclude()
    {
        // Comma and semicolon both separate, and "sparita" is not an area, so it is dropped. The
        // saved order is "memoria,copie", the reverse of the input, so saving does not follow the
        // order given.
        var escluse = AreeSalute.Escluse("copie, memoria;sparita");
        Assert.Equal("memoria,copie", AreeSalute.Salva(escluse));

        // Every area but the first is excluded. The one still counted cannot be excluded, while an
        // already excluded one still answers yes.
        var tutteMenoUna = AreeSalute.Escluse(string.Join(",", AreeSalute.Tutte.Skip(1)));
        Assert.False(AreeSalute.SiPuoEscludere(tutteMenoUna, AreeSalute.Tutte[0]));
        Assert.True(AreeSalute.SiPuoEscludere(tutteMenoUna, AreeSalute.Tutte[1]));
    }

    [Fact]
    public void IlConfrontoSenzaLeAreeEscluseNonNeContaLeMisure()
    {
        var oggi = DateTime.Today;
        // Forty days, oldest first after Reverse. The newest six (g 0..5) are at 85% RAM against
        // 40% before, so the 30-day comparison has a change to report.
        var diario = Enumerable.Range(0, 40).Select(g => new DiarioPoint
        {
            Date = oggi.AddDays(-g).ToString("yyyy-MM-dd"),
            RamPercent = g <= 5 ? 85 : 40,
        }).Reverse().ToList();

        Assert.Contains(ConfrontoService.Confronta(diario, null!, 30, "").Voci, v => v.Chiave == "ram");
        // Excluding "memoria" removes the "ram" entry, even though its measurements changed.
        var senza = ConfrontoService.Confronta(diario, null!, 30, "memoria");
        Assert.DoesNotContain(senza.Voci, v => v.Chiave == "ram");
    }

    [Fact]
    public void IlComputerMontatoAManoNonRipeteLaSchedaMadre()
    {
        // With this model string the computer counts as repeating the motherboard, so it gets no
        // name of its own.
        var l = new LetturaHardware { ComputerProduttore = "ASUS", ComputerModello = "System Product Name", SchedaMadreModello = "PRIME B450M-A" };
        Assert.True(SchedaTecnica.ComputerRipeteLaSchedaMadre(l));
        Assert.Equal("", SchedaTecnica.NomeDelComputer(l));

        // A real model yields maker plus model, "ASUS ThinkPad T14".
        l.ComputerModello = "ThinkPad T14";
        Assert.Equal("ASUS ThinkPad T14", SchedaTecnica.NomeDelComputer(l));
    }

    [Fact]
    public void IlDiscoPrendeIlGiudizioDelSuoVolumePeggiore()
    {
        var disco = new DiscoFisico { Indice = 1, Lettere = "D:" };
        // The Critical C: lies on disk 0 and is ignored. Of disk 1's volumes the worst is E:
        // (Warning), although the disk lists only D: as its letter.
        var volumi = new List<DiskInfo>
        {
            new() { Name = "C:", NumeroDiscoFisico = 0, Health = DiskHealth.Critical },
            new() { Name = "D:", NumeroDiscoFisico = 1, Health = DiskHealth.Good },
            new() { Name = "E:", NumeroDiscoFisico = 1, Health = DiskHealth.Warning },
        };
        Assert.Equal("E:", SchedaTecnica.VolumeDelGiudizio(disco, volumi)?.Name);
        Assert.Equal("da-guardare", SchedaTecnica.LivelloDellaSalute(DiskHealth.Warning));
    }

    [Fact]
    public void UnaLetturaDelGiroDimenticatoNonSiRicordaQuellaNuovaSiRiusa()
    {
        // Dimentica moves Giro on. A reading remembered under the previous round is therefore not
        // kept, and the first Usa must read.
        LettureRecenti.Dimentica();
        long vecchio = LettureRecenti.Giro;
        LettureRecenti.Dimentica();
        LettureRecenti.Ricorda(new VistoAdesso { Titolo = "vecchia" }, vecchio);

        int letture = 0;
        VistoAdesso Leggi() { letture++; return new VistoAdesso { Titolo = "nuova" }; }
        // Two uses, one read: the fresh reading is reused.
        Assert.Equal("nuova", LettureRecenti.Usa<VistoAdesso>(Leggi)?.Titolo);
        Assert.Equal("nuova", LettureRecenti.Usa<VistoAdesso>(Leggi)?.Titolo);
        Assert.Equal(1, letture);
    }

    [Fact]
    public void LaCuraDelMomentoDipendeDaCosaSiEVistoEDallaMemoriaDiRiserva()
    {
        // Carico must be true, as the last assert shows.
        var domina = new VistoAdesso { Chiave = "programma-domina", Carico = true };
        var cresce = new VistoAdesso { Chiave = "memoria-che-cresce", Carico = true };
        Assert.Equal("processo.chiudi", LentoAdesso.CuraPer(domina, false).Cura);
        Assert.Equal("memoria.riavvia-chi-cresce", LentoAdesso.CuraPer(cresce, false).Cura);
        Assert.Equal("", LentoAdesso.CuraPer(cresce, true).Cura);                           // riserva a mano: prima le Regolazioni
        Assert.Equal("", LentoAdesso.CuraPer(new VistoAdesso { Chiave = "programma-domina" }, false).Cura); // senza carico, niente
    }

    [Fact]
    public void SenzaIlContoDiOggiGliAggiornamentiVengonoDallUltimoGiornoDelDiario()
    {
        // The list is not in date order. The expected 3 comes from 05-02, not from 05-01's 7, nor
        // from 05-03, which has no count.
        var diario = new List<DiarioPoint>
        {
            new() { Date = "2024-05-02", PendingUpdates = 3 },
            new() { Date = "2024-05-01", PendingUpdates = 7 },
            new() { Date = "2024-05-03" },
        };
        MisureDelGiorno.PubblicaAggiornamenti(-1);                 // oggi non contati
        Assert.Equal(3, MisureDelGiorno.AggiornamentiOppureDiario(diario));
        // A published count for today wins over the diary.
        MisureDelGiorno.PubblicaAggiornamenti(5);
        Assert.Equal(5, MisureDelGiorno.AggiornamentiOppureDiario(diario));
    }

    [Fact]
    public void UnConteggioNonRiuscitoDiceIlPercheUnoRiuscitoNiente()
    {
        Assert.Equal("", ConteggioWindowsUpdate.PercheNonContati(new EsitoRicercaWu { Finita = true, Riuscita = true, Disponibili = 2 }));
        // A failed search puts its error code in the reason, and an unfinished one still gets a
        // reason.
        Assert.Contains("0x80070422", ConteggioWindowsUpdate.PercheNonContati(new EsitoRicercaWu { Finita = true, Codice = "0x80070422" }));
        Assert.NotEqual("", ConteggioWindowsUpdate.PercheNonContati(new EsitoRicercaWu { Finita = false }));
    }

    [Fact]
    public void DueBlocchiDellaMemoriaSenzaErroriDellHardwareSiDiconoBlocchi()
    {
        var ieri = DateTime.Now.AddDays(-1);
        // Two 0x1a stops and no reserved test. Loc.T gives the expected text in whichever language
        // is active.
        var fatti = new FattiTestMemoria { Letto = true, Prenotato = false, Blocchi = { (ieri, "0x0000001a"), (ieri.AddHours(-3), "0x0000001a") } };
        Assert.StartsWith(BraleTra.Helpers.Loc.T("Il computer si è bloccato 2 volte", "The computer froze 2 times"), TestDellaMemoria.Voce(fatti).Esito);
    }

    [Fact]
    public void WindowsInUnPeriodoDiProvaNonEAttivato()
    {
        // 1 is active and 3 is not. null, nothing read, gives -1.
        Assert.Equal(1, AttivazioneService.Spiega(1).Attivo);
        Assert.Equal(0, AttivazioneService.Spiega(3).Attivo);
        Assert.Equal(-1, AttivazioneService.Spiega(null).Attivo);
    }
}
