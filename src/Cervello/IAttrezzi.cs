using System;
using System.Collections.Generic;
using System.Threading;
using BraleTra.Cervello.Momento;

namespace BraleTra.Cervello;

/// <summary>
/// Come uno skill arriva al programma vero: il pulitore, il disinstallatore, il backup, i
/// dottori. Chi legge restituisce null quando non è riuscito a leggere, e una lista vuota
/// quando ha letto e non c'è niente.
/// </summary>
public interface IAttrezzi
{
    // ---- impostazioni ----
    List<StatoImpostazione>? LeggiImpostazioni();
    bool CambiaImpostazione(string chiave, string valore, out string? dubbio);

    // ---- riparazioni e dottori ----
    SchedaCura? SchedaDellaCura(string chiave);
    DiagnosiDelDottore? DiagnosiDottore(string id);
    bool EseguiRisoluzione(string chiave);
    bool EseguiRiparazione(string id);
    bool UltimaCuraAnnullabile(string chiave);
    /// <summary>Rimette com'era quello che una riparazione ha cambiato (la voce del registro delle cure).</summary>
    bool AnnullaCura(string idVoce, out string dettaglio);
    /// <summary>Il racconto dell'ultima riparazione eseguita.</summary>
    string? UltimoEsitoRiparazione { get; }
    /// <summary>La voce del registro delle cure che annulla l'ultima riparazione, "" se non ce n'è.</summary>
    string? UltimaVoceCuraId { get; }
    bool UltimoEsitoSoloAperta { get; }
    bool UltimoEsitoServeRiavvio { get; }
    bool ServonoPermessiDiAmministratore();

    // ---- misure ----
    MisureAdesso? LeggiMisure(Misure sensori);
    List<(string, string)>? LeggiHardware(string chiave);
    DriverLetti? LeggiDriver();
    bool ApriPaginaDriver(string pagina);
    FinestraOsservata? OsservaIlMomento(int secondi, IProgress<string> parlo, CancellationToken annulla);
    void RicordaIlMomento(VerdettoMomento verdetto, FinestraOsservata finestra);

    // ---- spazio ----
    RilevazionePulizia? MisuraPulizia(CancellationToken annulla);
    EsitoPulizia? EseguiPulizia(List<string> categorie, CancellationToken annulla);
    double GbLiberiDiSistema();
    List<FileGrande>? FileGrandi(int quanti, CancellationToken annulla);
    RilevazioneDoppioni? CercaDoppioni(int gruppi, CancellationToken annulla);
    RilevazioneCestino? GuardaNelCestino(CancellationToken annulla);
    RilevazioneResidui? CercaResidui(CancellationToken annulla);
    EsitoResidui? RimuoviResidui(List<string> percorsi);
    EsitoCopiaRegistro? BackupDelRegistro();

    // ---- programmi, processi, avvio ----
    List<VoceProgramma>? LeggiProgrammi();
    (bool Ok, string Messaggio) Disinstalla(string nome);
    bool WingetDisponibile();
    List<VoceAggiornamento>? AggiornamentiDisponibili();
    string? AggiornaTutto();
    bool ApriWindowsUpdate();
    List<VoceProcesso>? LeggiProcessi();
    bool ChiudiProcesso(int pid, string nome, out string errore);
    List<VoceOttimizzazione>? LeggiOttimizzazioni();
    EsitoOttimizzazione? EseguiOttimizzazione(Action<string> passo);
    (int Totale, int Abilitati) ContoAvvio();
    List<string>? LeggiAvvio();
    ProfiloEnergia? LeggiProfiloEnergia();
    StatoGioco? LeggiStatoGioco();
    bool ModalitaGioco(bool attiva);

    // ---- backup e ripristino ----
    StatoBackup? LeggiStatoBackup();
    bool SpegniBackupAutomatico();
    string ProtezioneDelSistema();
    EsitoPunto CreaPunto(string nome);

    /// <summary>Prepara il report del computer e restituisce dove l'ha salvato, "" se non ci è riuscito.</summary>
    string CreaReport();
}
