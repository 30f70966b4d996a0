namespace BraleTra.Services.Risoluzioni;

/// <summary>Il Wi-Fi: la connessione, le cadute, il risparmio energetico della scheda, il rapporto di Windows.</summary>
public interface IMondoWifi
{
    FattiWifi Leggi();
    List<CadutaWifi> Cadute(int giorni);
    EnergiaWifi LeggiEnergia();
    bool ImpostaEnergia(string chiaveClasse, int? pnp, string piano, int ca, int cc);
    bool SalvaRapporto(out string file, out string messaggio);
    void Apri(string file);
}
