using System;

namespace BraleTra.Services.Recupero.Firme
{
    /// <summary>Legge fino a quanti byte a una posizione del file; meno, se il file finisce prima.</summary>
    public delegate byte[] LettoreByte(long posizione, int quanti);

    /// <summary>
    /// Describes a file type: its starting bytes, and how to find where the file ends.
    /// </summary>
    public sealed class FirmaFile
    {
        public string Nome { get; set; } = "";
        public string Estensione { get; set; } = "";

        public byte[] Inizio { get; set; }

        /// <summary>Dove comincia l'inizio rispetto alla posizione della sequenza
        /// appena trovata.</summary>
        public int SpostamentoFirma { get; set; }

        public bool AncheFuoriSettore { get; set; }

        /// <summary>Argomenti: le letture che si possono fare, la posizione della firma,
        /// il massimo da leggere.</summary>
        public Func<LettoreByte, long, long, EsitoFirma> Fine { get; set; }

        /// <summary>
        /// The largest number of bytes read to find the end of the file; the default is 512 MiB.
        /// </summary>
        public long MassimoByte { get; set; } = 512L * 1024 * 1024;
    }

    public sealed class EsitoFirma
    {
        public long Lunghezza { get; set; }

        /// <summary>Dice se la lunghezza e' stimata invece che letta dalla struttura.</summary>
        public bool LunghezzaStimata { get; set; }
        public string Estensione { get; set; } = "";
        public string Nota { get; set; } = "";
    }
}
