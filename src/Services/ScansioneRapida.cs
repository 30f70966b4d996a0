/*
 * Data shapes for a quick scan's result: EsitoScansioneRapida gathers the score, verdict,
 * recoverable space and counts, and holds the list of VoceDiagnosi items plus ErroreConCura
 * records and service keys. VoceDiagnosi raises PropertyChanged only from the Gravita, Stato and
 * Esito setters, so a bound view can follow an item as it is worked on. The other settable
 * properties raise nothing when assigned. Chiave picks the item's tile resource and icon name, and
 * Gravita decides the fallback for unrecognised keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Management;
using System.Text.Json;
using System.Windows;
using LibreHardwareMonitor.Hardware;
using BraleTra.Services.Antivirus;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services
{
    public sealed class ErroreConCura
    {
        public string Titolo { get; set; } = "";
        public string Risoluzione { get; set; } = "";
        public string ChiaveStato { get; set; } = "";
        /// <summary>
        /// Starts as "verifica", not "ok", so a record whose severity is never set is not treated
        /// as fine.
        /// </summary>
        public string Gravita { get; set; } = "verifica";
        public int Volte { get; set; }
        public DateTime UltimoEvento { get; set; }
    }

    public sealed class VoceDiagnosi : INotifyPropertyChanged
    {
        private string _gravita = "ok";
        public string Titolo { get; set; } = "";
        /// <summary>
        /// Notifies only when the value really differs, so repeated assignments of the same
        /// severity cause no refresh.
        /// </summary>
        public string Gravita { get => _gravita; set { if (_gravita != value) { _gravita = value; Cambiata(nameof(Gravita)); } } }
        public string Dettaglio { get; set; } = "";
        public string Azione { get; set; } = "";
        public string Chiave { get; set; } = "";
        public string Risoluzione { get; set; } = "";
        public string ChiaveStatoErrore { get; set; } = "";
        public CorrezioneVoce? Correzione { get; set; }
        public DateTime UltimoEvento { get; set; }

        public string NomePerLettore => Azione + ": " + Titolo;
        public Type? Destinazione { get; set; }
        /// <summary>
        /// Keys are matched exactly and case-sensitively. For example "servizio-disattivato" gives
        /// AreaArdesia, while an unknown key gives OkPunto when Gravita is "ok" and AreaBlu
        /// otherwise. This getter raises no notification of its own, so a view reading it is not
        /// told when Gravita changes.
        /// </summary>
        public string Tessera => Chiave switch
        {
            "disco" or "file" => "AreaOro",
            "avvio" => "AreaVerde",
            "ottimizzazioni" => "AreaIndaco",
            "ripristino" => "AreaViola",
            "errore" or "antivirus" => "AreaMagenta",
            "integrita" => "AreaArancio",
            "servizio" or "servizio-disattivato" => "AreaArdesia",
            _ => Gravita == "ok" ? "OkPunto" : "AreaBlu",
        };
        public string IconaArea => Chiave switch
        {
            "disco" => "HardDrive24",
            "file" => "Broom24",
            "avvio" => "Power24",
            "ottimizzazioni" => "TopSpeed24",
            "ripristino" => "History24",
            "errore" => "ErrorCircle24",
            "antivirus" => "ShieldError24",
            "integrita" => "Wrench24",
            "servizio" or "servizio-disattivato" => "Settings24",
            _ => Gravita == "ok" ? "Checkmark24" : "Info24",
        };
        public StatoVoce Stato
        {
            get => _stato;
            set
            {
                if (_stato == value) return;
                _stato = value;
                // DaFare, HaUnTasto, InLavorazione and Fatto are all computed from _stato and have
                // no setters, so each must be announced here. Leaving one out would keep its
                // binding stale after the state changes.
                Cambiata(nameof(Stato)); Cambiata(nameof(DaFare)); Cambiata(nameof(HaUnTasto));
                Cambiata(nameof(InLavorazione)); Cambiata(nameof(Fatto));
            }
        }
        public bool DaFare => _stato == StatoVoce.DaFare;
        /// <summary>
        /// True only while the item is still to do and there is a non-blank Azione label to show on
        /// the button.
        /// </summary>
        public bool HaUnTasto => _stato == StatoVoce.DaFare && !string.IsNullOrWhiteSpace(Azione);
        public bool InLavorazione => _stato == StatoVoce.InLavorazione;
        public bool Fatto => _stato == StatoVoce.Fatto;
        private string _esito = "";
        /// <summary>Il risultato di quando l'ha fatta.</summary>
        public string Esito { get => _esito; set { if (_esito != value) { _esito = value ?? ""; Cambiata(nameof(Esito)); } } }
        /// <summary>
        /// Until Stato is assigned, this holds StatoVoce's default value.
        /// </summary>
        private StatoVoce _stato;

        public event PropertyChangedEventHandler? PropertyChanged;
        public void Cambiata(string nome) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
    }

    /// <summary>Il risultato di una scansione rapida: il voto, quanto si recupera, e cosa non va.</summary>
    public sealed class EsitoScansioneRapida
    {
        public int Punteggio { get; set; }
        public string Giudizio { get; set; } = "";
        public long SpazioRecuperabile { get; set; }
        public int FileRecuperabili { get; set; }
        public int ProgrammiAllAvvio { get; set; }
        public int OttimizzazioniNonApplicate { get; set; }
        public StatoIntegrita? Integrita { get; set; }
        public bool? AntivirusAttivo { get; set; }
        public string? AntivirusLivello { get; set; }
        public bool? AvvioNelVoto { get; set; }
        public bool? RipristinoAttivo { get; set; }
        public VerdettoRipristino? RipristinoBlocco { get; set; }
        public List<VoceDiagnosi> Voci { get; set; } = new();
        public List<string> ServiziFermiChiavi { get; set; } = new();
        public List<string> ServiziDisattivatiChiavi { get; set; } = new();
        public List<ErroreConCura> ErroriConCura { get; set; } = new();
        /// <summary>
        /// Recomputed on every read from SpazioRecuperabile, and nothing is notified when that
        /// value changes.
        /// </summary>
        public string SpazioRecuperabileText => CleanupService.FormatBytes(SpazioRecuperabile);

        /// <summary>Quando non c'è nulla da dire, la sessione lo dice e basta.</summary>
        public bool TuttoAPosto => !Voci.Any(v => v.Gravita != "ok");
    }
}
