/*
 * Holds what the alert sentinels decide on and the switches that turn each kind of alert on or
 * off. VerdettoLentezza carries the slowness verdict, and LettureAvvisi gathers it together with
 * backup, disk, crash, peripheral, battery and free-space readings; most of their numeric fields
 * start at -1, meaning "not read". ImpostazioniAvvisi copies the user's settings into one flag per
 * group. Acceso checks the master switch first and then the flag for the kind, several kinds
 * sharing one flag. QualcunoAcceso runs Acceso over every kind listed in MotoreAvvisi.TuttiITipi.
 */
using System;
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    /// <summary>
    /// Il giudizio sulla lentezza: quanto è grave, da quanti giorni, e chi ne ha colpa.
    /// </summary>
    public sealed class VerdettoLentezza
    {
        public int Gravita;
        public int Giorni;
        public bool Certo;
        public string Riassunto = "";
        public string Colpevole = "";
        public string Tipo = "";
        /// <summary>
        /// Secondi and Episodi start at -1, so a verdict that was never filled in reads as
        /// "unknown" rather than as zero seconds or zero episodes.
        /// </summary>
        public double Secondi = -1;
        public int Episodi = -1;
        public string Cura = "";
        public string EtichettaCura = "";

        /// <summary>
        /// C'è un colpevole, è certo, e la lentezza ha almeno gravità uno.
        /// </summary>
        public bool ColpevoleCerto
        {
            // All three conditions must hold. A certain verdict with gravity 0, or a gravity of 2
            // with no named culprit, still gives false.
            get { return Colpevole.Length > 0 && Certo && Gravita >= 1; }
        }
    }

    /// <summary>
    /// Le letture su cui le sentinelle decidono i loro avvisi.
    /// </summary>
    public sealed class LettureAvvisi
    {
        public VerdettoLentezza Lentezza;
        public List<ServizioFermoLetto> ServiziFermi;
        public bool BackupConfigurato;
        public bool BackupUltimoFallito;
        public DateTime? BackupUltimo;
        public bool? BackupFermo;
        public FattiCopie Copie;
        public bool CopieEsclusa;
        public bool BackupMaiRiuscito;
        /// <summary>
        /// Here -1 means "no date known". It stays distinct from 0, which would mean a backup
        /// today.
        /// </summary>
        public int BackupGiorniFa = -1;
        public string BackupProtettoDa = "";
        public string BackupDettaglioErrore = "";
        public string BackupCausa = "";
        public MisuraImmagini Immagini;
        public List<HealthPoint> Salute;
        public List<DiarioPoint> Diario;

        // ---- il disco ----
        public string DiscoNome = "";
        /// <summary>
        /// Left at -1 when the disk was not read.
        /// </summary>
        public int DiscoPreGuasto = -1;
        public bool DiscoPeggioramentoGrave;
        public string DiscoContatore = "";
        /// <summary>
        /// Il valore del contatore all'inizio del periodo osservato — con
        /// <see cref="DiscoContatoreAdesso"/> dice quanto in fretta sta cambiando.
        /// </summary>
        public long DiscoContatorePrima = -1;
        /// <summary>
        /// Both counter values and DiscoContatoreGiorni start at -1. A pair is usable only once it
        /// has been filled in from a reading.
        /// </summary>
        public long DiscoContatoreAdesso = -1;
        public int DiscoContatoreGiorni = -1;
        public int DiscoMisuraGiorniFa = -1;
        public string DiscoLettere = "";
        /// <summary>
        /// Dove il backup scrive le sue copie.
        /// </summary>
        public string BackupDestinazione = "";

        public UltimoSalvataggio Salvataggio;
        public int SalvataggioGiorniFa = -1;

        // ---- i programmi che cadono ----
        public string CrashProgramma = "";
        public string CrashPercorso = "";
        public int CrashEpisodi = -1;
        public int CrashGiorni = -1;
        public int CrashUltimoGiorniFa = -1;
        public bool CrashMisurato;

        // ---- le periferiche ----
        public string PerifericaNome = "";
        public string PerifericaCategoria = "";
        public string PerifericaSignificato = "";
        public int PerifericheGuaste = -1;
        public bool PerifericaVistaAnchePrima;

        // ---- la batteria ----
        public double BatteriaSalutePercento = -1;
        public int BatteriaMisure = -1;

        /// <summary>
        /// Spazio libero e totale sul disco di Windows, in GB.
        /// </summary>
        public double SpazioLiberoGb = -1;
        public double SpazioTotaleGb = -1;

        /// <summary>
        /// La lettera del disco di Windows.
        /// </summary>
        public string LetteraDiWindows = "C:";
    }

    public sealed class ImpostazioniAvvisi
    {
        /// <summary>
        /// Every switch starts on, so a bare instance, or one built from null settings, enables
        /// every kind.
        /// </summary>
        public bool SentinellaAccesa = true;
        public bool Servizio = true;
        public bool Spazio = true;
        public bool Backup = true;
        public bool Salute = true;
        public bool Avvio = true;
        public bool Disco = true;
        public bool Crash = true;
        public bool Periferica = true;
        public bool Batteria = true;
        public bool Guardiano = true;

        /// <summary>
        /// Se l'avviso di questo tipo è acceso — alcuni tipi condividono lo stesso
        /// interruttore.
        /// </summary>
        public bool Acceso(TipoAvviso tipo)
        {
            // The master switch wins: with it off, every kind is off whatever its own flag says.
            if (!SentinellaAccesa) return false;
            switch (tipo)
            {
                case TipoAvviso.Servizio:          return Servizio;
                case TipoAvviso.Spazio:            return Spazio;
                case TipoAvviso.Backup:            return Backup;
                case TipoAvviso.Salute:            return Salute;
                case TipoAvviso.Avvio:             return Avvio;
                case TipoAvviso.Disco:             return Disco;
                case TipoAvviso.Crash:             return Crash;
                case TipoAvviso.Periferica:        return Periferica;
                case TipoAvviso.Batteria:          return Batteria;
                // BatteriaInCalo follows the same Batteria flag as Batteria, so turning battery
                // alerts off silences both.
                case TipoAvviso.BatteriaInCalo:    return Batteria;
                // Lentezza, SpazioInCalo and Errori all hang on the single Guardiano flag.
                case TipoAvviso.Lentezza:          return Guardiano;
                case TipoAvviso.SpazioInCalo:      return Guardiano;
                case TipoAvviso.Errori:            return Guardiano;
                // Any kind not listed here counts as off.
                default:                           return false;
            }
        }

        public bool QualcunoAcceso()
        {
            // Only kinds listed in TuttiITipi are checked. The first one that is on ends the loop.
            foreach (TipoAvviso tipo in MotoreAvvisi.TuttiITipi)
                if (Acceso(tipo)) return true;
            return false;
        }

        public static ImpostazioniAvvisi Da(AppSettings s)
        {
            // With no settings, the defaults apply, and they are all on.
            if (s == null) return new ImpostazioniAvvisi();
            return new ImpostazioniAvvisi
            {
                SentinellaAccesa = s.SentinellaAccesa,
                Servizio = s.AvvisoServizio,
                Spazio = s.AvvisoSpazio,
                Backup = s.AvvisoBackup,
                Salute = s.AvvisoSalute,
                Avvio = s.AvvisoAvvio,
                Disco = s.AvvisoDisco,
                Crash = s.AvvisoCrash,
                Periferica = s.AvvisoPeriferica,
                Batteria = s.AvvisoBatteria,
                Guardiano = s.AvvisoGuardiano,
            };
        }

        public static ImpostazioniAvvisi TuttiSpenti()
        {
            // SentinellaAccesa keeps its default of true here. Acceso still returns false for each
            // kind, because every per-group flag is off.
            return new ImpostazioniAvvisi
            {
                Spazio = false,
                Backup = false,
                Salute = false,
                Avvio = false,
                Disco = false,
                Crash = false,
                Periferica = false,
                Batteria = false,
                Servizio = false,
                Guardiano = false,
            };
        }
    }
}
