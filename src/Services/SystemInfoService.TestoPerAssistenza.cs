using System;
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    // I componenti del computer sotto forma di dati: o in schede accanto a icone, o tutti insieme in un solo testo.
    public sealed class ProcessoreLetto
    {
        public string Nome = "", Produttore = "";
        /// <summary>
        /// -1 means the value could not be read, kept apart from a real zero.
        /// </summary>
        public int Core = -1, Thread = -1, MhzMassimi = -1;
        public uint L2Kb, L3Kb;
        public bool? Funziona;
    }
    public sealed class BancoLetto
    {
        public string Posto = "", Produttore = "";
        public double Gb, Mhz;
        public int TipoSmbios, TipoVecchio;
    }
    public sealed class VideoLetto
    {
        public string Nome = "", Produttore = "", DriverVersione = "";
        public long MemoriaByte;
        public DateTime? DriverData;
        /// <summary>
        /// -1 means no problem code was read for this adapter.
        /// </summary>
        public int CodiceProblema = -1;
    }
    public sealed class ReteLetta
    {
        public string Nome = "", Mac = "";
        public bool? Collegata;
        public bool? SenzaFili;
        public long BitAlSecondo;
    }
    public sealed class LetturaHardware
    {
        public bool Letta;
        /// <summary>
        /// Set when the object is created, so it marks when the reading started, not when it
        /// finished.
        /// </summary>
        public DateTime Quando = DateTime.Now;
        public string ComputerProduttore = "", ComputerModello = "";
        public string SchedaMadreProduttore = "", SchedaMadreModello = "";
        public string BiosProduttore = "", BiosVersione = "";
        public DateTime? BiosData;
        public ProcessoreLetto Processore = new();
        public List<BancoLetto> Banchi = new();
        public int SlotTotali;
        public List<VideoLetto> Video = new();
        public List<DiscoFisico> Dischi = new();
        public List<ReteLetta> Rete = new();
        public string WindowsNome = "", WindowsVersione = "", WindowsBuild = "";
    }

    // Il resto di quello che serve per dire il significato di ogni dato: memoria, volumi, Windows,
    // sicurezza, scheda video.
    public sealed class ContestoScheda
    {
        public SystemInfoService.SecurityHardware? Sicurezza;
        /// <summary>
        /// Negative values mean unknown; readers must check before showing or comparing them.
        /// </summary>
        public double MemoriaUsataGb = -1, MemoriaTotaleGb = -1;
        public string LivelloMemoria = "sconosciuto", NotaMemoria = "";
        public List<BraleTra.Models.DiskInfo> Volumi = new();
        /// <summary>
        /// -1 means the number of pending updates is unknown.
        /// </summary>
        public int AggiornamentiWindows = -1;
        public char LetteraDiWindows = 'C';
        /// <summary>
        /// GPU readings also use -1 for a sensor that gave nothing.
        /// </summary>
        public double GpuNucleo = -1, GpuPuntoCaldo = -1, GpuMemoria = -1;
    }

    // Una tessera con un dato in evidenza.
    public sealed class TesseraHardware
    {
        public string Chiave = "";
        public string Etichetta = "";      // "Volume C:"
        public string Icona = "";
        public string Valore = "";         // "312 GB liberi"
        public string Unita = "";
        public string Dettaglio = "";
        public string Livello = "sconosciuto";
        public string Parola = "";         // parlata dal lettore
        public string Destinazione = "";
        /// <summary>
        /// Text for the screen reader: label, then value and unit joined and trimmed so an empty
        /// unit leaves no space, then detail and spoken word only when present, e.g. "Volume C: 312
        /// GB liberi".
        /// </summary>
        public string NomeLettore => Etichetta + ": " + (Valore + Unita).Trim()
            + (Dettaglio.Length > 0 ? ", " + Dettaglio : "") + (Parola.Length > 0 ? ", " + Parola : "");
        /// <summary>
        /// These read-only copies expose the fields as properties, since data binding works on
        /// properties and not on fields.
        /// </summary>
        public string EtichettaTesto => Etichetta;
        public string IconaTesto => Icona;
        public string ValoreTesto => Valore;
        public string UnitaTesto => Unita;
        public string DettaglioTesto => Dettaglio;
        public string LivelloTesto => Livello;
        public string ParolaTesto => Parola;
    }

    // Una riga della scheda: etichetta e valore, magari con un chiarimento accanto.
    public sealed class RigaScheda
    {
        public RigaScheda(string etichetta, string valore, string nota = "", bool apreBlocco = false)
        {
            // Null arguments become empty strings, so HaNota and display code never meet null.
            Etichetta = etichetta ?? ""; Valore = valore ?? ""; Nota = nota ?? ""; ApreBlocco = apreBlocco;
        }
        public string Etichetta { get; }
        public string Valore { get; }
        public string Nota { get; }
        public bool ApreBlocco { get; }
        public bool HaNota => Nota.Length > 0;
    }

    // Una scheda per un componente: titolo, righe principali e, a parte, i dettagli tecnici.
    public sealed class SchedaComponente
    {
        public string Chiave { get; set; } = "";
        public string Titolo { get; set; } = "";        // "Disco 0", "Scheda grafica", "Scheda di rete"
        public string Sottotitolo { get; set; } = "";  // nome del modello
        public string Icona { get; set; } = "";
        public List<RigaScheda> Righe { get; set; } = new();
        public List<RigaScheda> Tecnici { get; set; } = new();    // sotto "Dettagli tecnici"
        public int Colonna { get; set; }
        public bool HaTecnici => Tecnici.Count > 0;
        /// <summary>
        /// Gives the details section an accessible name that includes the card title in the current
        /// language.
        /// </summary>
        public string NomeDettagli => BraleTra.Helpers.Loc.T(
            "Dettagli tecnici: {0}", "Technical details: {0}", Titolo);
    }

    // Quello che si mostra della scheda tecnica, con il testo da incollare.
    public sealed class SchedaTecnicaVista
    {
        public bool Letta;
        public string Titolo = "";
        public string Riassunto = "";
        public string LettoAlle = "";
        public List<TesseraHardware> Tessere = new();
        public List<SchedaComponente> Schede = new();
        public string TestoDaCopiare = "";
    }
}
