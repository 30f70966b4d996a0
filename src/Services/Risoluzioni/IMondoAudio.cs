/*
 * Contract with five members each implementation must supply; only GuaiNoti has a default body.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;


namespace BraleTra.Services.Risoluzioni;


public interface IMondoAudio
{
    List<SchedaAudio> Schede();
    List<UscitaAudio> Uscite();
    EsitoComando AbilitaDispositivo(string id, bool abilita);
    bool ImpostaStatoUscita(string id, int stato);
    void Aspetta(int millisecondi);

    /// <summary>
    /// Returns a new empty list by default, so implementers may leave it out.
    /// </summary>
    List<GuaioNotoQui> GuaiNoti() => new();
}
