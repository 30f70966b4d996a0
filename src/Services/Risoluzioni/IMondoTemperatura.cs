namespace BraleTra.Services.Risoluzioni;

/// <summary>Le temperature del computer e i processi che lo scaldano.</summary>
public interface IMondoTemperatura
{
    (double cpu, double gpu, double ventolaGiri) Temperature();
    (double gradi, string nome) DiscoPiuCaldo();
    DiscoCaldo DiscoPiuCaldoColTipo();
    List<ProcessoCaldo> ProcessiPerCpu(int quanti);
    bool Portatile();
    bool Chiudi(int pid, out string messaggio);
    IdentitaProcesso Identita(int pid);
    void Aspetta(int millisecondi);
}
