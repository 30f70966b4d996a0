/*
 * Holds the readings from a final check of the PC's state as one mutable record filled in through
 * public setters. Almost every value is nullable, so a reading that was never set stays null and
 * can be told apart from a real zero or false. The text fields start as empty strings instead. The
 * record stamps its own creation time.
 */
using System;
using System.Collections.Generic;
using BraleTra.Models;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

/// <summary>
/// Le misure raccolte dal controllo finale sullo stato del PC.
/// </summary>
public sealed class MisureControllo
{
    /// <summary>
    /// Starts as null, not as an empty array, so a consumer must check for null before counting or
    /// looping over it.
    /// </summary>
    public string[]? NonLette { get; set; }
    public bool? SmartLetto { get; set; }
    public DiskHealth? SaluteWindowsPeggiore { get; set; }   // null se sconosciuta
    public int? DischiInPreguasto { get; set; }
    public int? SettoriRiallocati { get; set; }
    public int? SettoriInAttesa { get; set; }
    public bool? DischiDaSistemare { get; set; }       // null se non verificabile
    public int? SegnalazioniDischi { get; set; }

    /// <summary>
    /// Stored as double, so fractional percentages are kept; nothing here clamps a value into the
    /// stated range.
    /// </summary>
    public double? DiscoPiuPienoUsatoPercento { get; set; }   // 0-100
    public double? DiscoPiuPienoLiberiGb { get; set; }
    public double? DiscoPiuPienoTotaleGb { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null, so callers can read it without a null check. An
    /// empty value is the only sign that no name was set, and the same holds for the other text
    /// fields below.
    /// </summary>
    public string DiscoPiuPienoNome { get; set; } = "";
    public string DiscoWindowsDaGuardare { get; set; } = "";
    public string DiscoDaGuardare { get; set; } = "";
    public double? MemoriaUsataPercento { get; set; }   // 0-100
    public double? MemoriaDelGiorno { get; set; }
    public double? MemoriaTotaleGb { get; set; }

    public double? CpuGradi { get; set; }   // null se il dato/driver non ce l'ha

    public bool? RipristinoAttivo { get; set; }
    public MisuraRipristino? Ripristino { get; set; }
    public int? PuntiDiRipristino { get; set; }
    public int? GiorniDallUltimoPunto { get; set; }

    public bool? AntivirusAttivo { get; set; }
    public bool? AntivirusFirmeVecchie { get; set; }
    public string AntivirusNome { get; set; } = "";
    public FattiFirewall? Firewall { get; set; }

    // Rete e copie
    public bool? PcGestito { get; set; }

    /// <summary>
    /// Like every grouped fact or diagnosis object below, this starts null and is never created by
    /// this class, so each inner fact can be read only after the group itself has been checked for
    /// null.
    /// </summary>
    public FattiCopie? Copie { get; set; }

    public FattiTipoDiRete? TipoDiRete { get; set; }

    public FattiAccessoRemoto? AccessoRemoto { get; set; }

    public FattiSmb1? Smb1 { get; set; }

    public FattiPasswordDiAccesso? Password { get; set; }

    public FattiBrowserImposto? Browser { get; set; }

    public FattiDischi? Dischi { get; set; }

    public FattiTestMemoria? TestMemoria { get; set; }

    public FattiDns? Dns { get; set; }

    public bool? BitLockerAttivo { get; set; }
    public bool? TpmAttivo { get; set; }
    public bool? AvvioProtettoAttivo { get; set; }
    public int? AggiornamentiInAttesa { get; set; }

    public DiagnosiWindowsUpdate? WindowsUpdate { get; set; }
    public DiagnosiRete? Rete { get; set; }
    public DiagnosiAudio? Audio { get; set; }
    public DiagnosiStampa? Stampa { get; set; }
    public DiagnosiUsb? Usb { get; set; }
    public DiagnosiBluetooth? Bluetooth { get; set; }
    public DiagnosiVideo? Video { get; set; }
    public DiagnosiTemperatura? Temperatura { get; set; }
    public DiagnosiApp? App { get; set; }
    public DiagnosiSchermataBlu? SchermataBlu { get; set; }
    public DiagnosiEsplora? Esplora { get; set; }
    public DiagnosiRicerca? Ricerca { get; set; }
    public DiagnosiStore? Store { get; set; }
    public DiagnosiOra? Ora { get; set; }
    public DiagnosiAvvioLento? AvvioLento { get; set; }
    public DiagnosiSospensione? Sospensione { get; set; }
    public DiagnosiProfilo? Profilo { get; set; }
    public DiagnosiSpazioNascosto? SpazioNascosto { get; set; }
    public DiagnosiMicrofonoWebcam? MicrofonoWebcam { get; set; }
    public DiagnosiConnessione? Connessione { get; set; }
    public DiagnosiProcesso? Processo { get; set; }
    public DiagnosiBatteria? Batteria { get; set; }
    public double? BatteriaSalutePercento { get; set; }
    public DiagnosiSchermi? Schermi { get; set; }
    public DiagnosiLentezza? Lentezza { get; set; }
    public DiagnosiServizi? Servizi { get; set; }
    public DiagnosiSicurezzaWindows? SicurezzaWindows { get; set; }
    public int? ServiziCriticiFermi { get; set; }
    /// <summary>
    /// These three lists are independent nullable properties. Nothing here keeps their lengths or
    /// entries in step with each other or with ServiziCriticiFermi.
    /// </summary>
    public List<string>? ServiziFermiNomi { get; set; }
    public List<string>? ServiziFermiChiavi { get; set; }
    public List<string>? ServiziDisattivatiChiavi { get; set; }
    public int? ErroriSettimana { get; set; }
    public StatoIntegrita? Integrita { get; set; }
    public int? GiorniSenzaRiavvio { get; set; }
    public int? ProgrammiAllAvvio { get; set; }
    public int? ProgrammiDaAlleggerire { get; set; }
    public int? DriverDaControllare { get; set; }
    public int? DriverSogliaAnni { get; set; }

    /// <summary>
    /// DateTime.Now is read once per instance, at construction and in local time. It marks when the
    /// record was built, not when each reading was taken, and any caller can overwrite it.
    /// </summary>
    public DateTime Quando { get; set; } = DateTime.Now;
}
