/*
 * Contract for video checks: list SchedaVideo entries, count driver rollbacks and find the last
 * Windows update within a span of days, run pnputil, and pause.
 */
using System.ServiceProcess;
using BraleTra.Native;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services.Risoluzioni;

public interface IMondoVideo
{
    List<SchedaVideo> Schede();
    (int quanti, DateTime? ultimo) RipristiniDriver(int giorni);
    DateTime? UltimoAggiornamentoWindows(int giorni);
    EsitoComando Pnputil(params string[] argomenti);
    void Aspetta(int millisecondi);
}
