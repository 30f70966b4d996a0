namespace BraleTra.Services.Risoluzioni;

/// <summary>Lo spazio che Windows tiene per sé: ibernazione, paging, vecchie installazioni, componenti.</summary>
public interface IMondoSpazioNascosto
{
    (double Ibernazione, bool? Abilitata) Ibernazione();
    double PagingGb();
    double FileInstallazioneGb();
    double DumpGb();
    double WindowsOldGb();
    int GiorniPerTornareIndietro();
    int WindowsOldGiorni();
    (double Liberi, double Totale) DiscoDiSistema();
    (double Recuperabile, double Provvisorio, bool Raccomandato)? AnalizzaComponenti();
    bool AnalisiInCorso();
    EsitoComando PulisciComponenti(Action<string> avanzamento);
}
