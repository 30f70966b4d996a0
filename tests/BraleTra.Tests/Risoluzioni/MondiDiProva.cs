using System.IO;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Tests.Risoluzioni;

internal sealed class OraDiProva : IMondoOra
{
    public string Tipo = "NTP";
    public double? Scarto;
    public (string Tipo, string Server) Sincronizzazione() => (Tipo, "time.windows.com,0x9");
    public bool ImpostaTipo(string tipo) { Tipo = tipo; return true; }
    public double? ScartoDalServer(string server) => Scarto;
    public (string Nome, bool FusoAutomatico) Fuso() => ("Europa occidentale", true);
    /// <summary>Con la sincronizzazione accesa, il server rimette l'orologio.</summary>
    public EsitoComando Risincronizza() { if (Tipo != "NoSync") Scarto = 0.3; return new() { Codice = 0 }; }
    public void Aspetta(int millisecondi) { }
}

internal sealed class StoreDiProva : IMondoStore
{
    public List<DateTime> Fallite = new();
    public int Azzeramenti;
    public bool StorePresente() => true;
    public (long Byte, int Voci) Cache() => (50L << 20, 3);
    public (int Fallite, DateTime? Ultima, List<DateTime> Date) InstallazioniFallite(int giorni, DateTime dal)
        => (Fallite.Count, Fallite.Count > 0 ? Fallite.Max() : null, Fallite);
    /// <summary>Una cartella della cache che non si lascia rimettere (aperta da qualcuno).</summary>
    public bool CartellaBloccata;
    public int MettiDaParteLaCache(string cartella) { Directory.CreateDirectory(Path.Combine(cartella, "cache")); return 3; }
    public int RimettiLaCache(string cartella)
    {
        if (CartellaBloccata) return 2;
        Directory.Delete(cartella, true);
        return 3;
    }
    public EsitoComando Wsreset() { Azzeramenti++; return new() { Codice = 0 }; }
    public void Aspetta(int millisecondi) { }
}

internal sealed class SospensioneDiProva : IMondoSospensione
{
    public int Timer = 0;
    public List<Risveglio> Sveglie = new();
    public List<string> TimerArmati() => new();
    public (int? Corrente, int? Batteria) TimerConsentiti() => (Timer, Timer);
    public bool ImpostaTimerConsentiti(int corrente, int batteria) { Timer = corrente; return true; }
    public List<string> RichiesteAttive() => new();
    public List<Risveglio> Risvegli(int giorni) => Sveglie;
    public List<string> DispositiviCheSvegliano() => new() { "Mouse HID" };
    public List<string> SchedeDiRete() => new() { "Intel(R) Ethernet Connection" };
    public bool ImpostaSveglia(string dispositivo, bool consentita) => true;
}

internal sealed class TemperaturaDiProva : IMondoTemperatura
{
    public double Cpu = 50;
    public List<ProcessoCaldo> Processi = new();
    public (double cpu, double gpu, double ventolaGiri) Temperature() => (Cpu, -1, 1200);
    public (double gradi, string nome) DiscoPiuCaldo() => (-1, "");
    public DiscoCaldo DiscoPiuCaldoColTipo() => new();
    public List<ProcessoCaldo> ProcessiPerCpu(int quanti) => Processi;
    public bool Portatile() => false;
    /// <summary>Chi c'è adesso a quel pid, se non è più il programma dell'elenco.</summary>
    public IdentitaProcesso? Riaperto;
    public bool Chiudi(int pid, out string messaggio) { messaggio = ""; Processi.RemoveAll(p => p.Pid == pid); Cpu = 60; return true; }
    public IdentitaProcesso Identita(int pid) => Riaperto
        ?? (Processi.Find(p => p.Pid == pid) is { } p ? new IdentitaProcesso(true, p.Nome, null) : IdentitaProcesso.Nessuno);
    public void Aspetta(int millisecondi) { }
}

internal sealed class SpazioDiProva : IMondoSpazioNascosto
{
    public (double, double, bool)? Componenti;
    public (double Ibernazione, bool? Abilitata) Ibernazione() => (3.2, true);
    public double PagingGb() => 2;
    public double FileInstallazioneGb() => 0;
    public double DumpGb() => 0;
    public double WindowsOldGb() => 0;
    public int GiorniPerTornareIndietro() => 10;
    public int WindowsOldGiorni() => -1;
    public (double Liberi, double Totale) DiscoDiSistema() => (80, 256);
    public (double Recuperabile, double Provvisorio, bool Raccomandato)? AnalizzaComponenti() => Componenti;
    public bool InAnalisi;
    public int Pulizie;
    public bool AnalisiInCorso() => InAnalisi;
    public EsitoComando PulisciComponenti(Action<string> avanzamento) { Pulizie++; return new() { Codice = 0 }; }
}

internal sealed class WifiDiProva : IMondoWifi
{
    public bool Risparmio;
    public List<CadutaWifi> Staccato = new();
    public FattiWifi Leggi() => new() { SchedaPresente = true, Connesso = true, Rete = "Casa", SegnalePercento = 80, Canale = 36 };
    public List<CadutaWifi> Cadute(int giorni) => Staccato;
    public EnergiaWifi LeggiEnergia() => new() { Letta = true, ChiaveClasse = "0001", SpegnimentoConsentito = Risparmio };
    public bool ImpostaEnergia(string chiaveClasse, int? pnp, string piano, int ca, int cc) { Risparmio = pnp != DottoreWifi.PnpSenzaSpegnimento; return true; }
    public bool SalvaRapporto(out string file, out string messaggio) { file = ""; messaggio = ""; return false; }
    public void Apri(string file) { }
}
