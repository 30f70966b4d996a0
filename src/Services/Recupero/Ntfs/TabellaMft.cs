using System.Collections.Generic;

namespace BraleTra.Services.Recupero.Ntfs
{
    /// <summary>Un tratto di cluster di un attributo non residente.</summary>
    public sealed class TrattoCluster
    {
        public TrattoCluster(long primoCluster, long quanti, bool sparso)
        {
            PrimoCluster = primoCluster;
            Quanti = quanti;
            // A sparse run has no real LCN, so PrimoCluster must not be used to read from disk.
            Sparso = sparso; // vuoto/zero: non occupa cluster reali
        }

        public long PrimoCluster { get; }
        public long Quanti { get; }
        public bool Sparso { get; }
    }

    /// <summary>Attributo NTFS letto: tipo, residenza, dimensione e, se non residente, i tratti.</summary>
    public sealed class AttributoNtfs
    {
        public const uint InformazioniStandard = 0x10;
        public const uint NomeFile = 0x30;
        public const uint Dati = 0x80;

        public uint Tipo { get; set; }
        public bool NonResidente { get; set; }
        public ushort Segnali { get; set; }

        /// <summary>Dati, se l'attributo è residente nel record.</summary>
        public byte[]? ValoreResidente { get; set; }

        /// <summary>Dimensione reale dei dati, se l'attributo è non residente.</summary>
        public long DimensioneReale { get; set; }

        /// <summary>Corse di cluster, se l'attributo è non residente.</summary>
        public IList<TrattoCluster> Tratti { get; } = new List<TrattoCluster>();

        /// <summary>Nome dell'attributo (per i flussi secondari: Zone.Identifier, SmartScreen, EFS…).</summary>
        public string Nome { get; set; } = "";

        /// <summary>True se l'attributo è compresso.</summary>
        public bool Compresso => (Segnali & 0x0001) != 0;
        public bool Sparso => (Segnali & 0x8000) != 0;
        public bool Cifrato => (Segnali & 0x4000) != 0;
    }

    /// <summary>Nome di file letto da un attributo $FILE_NAME, con il padre che lo contiene.</summary>
    public sealed class NomeNtfs
    {
        public long RecordPadre { get; set; }
        public ushort SequenzaPadre { get; set; }
        public string Nome { get; set; } = "";
        public byte Spazio { get; set; } // 0 POSIX, 1 Win32, 2 DOS, 3 Win32+DOS
        /// <summary>
        /// A DOS-only name is the 8.3 alias; the same file also has a separate long name.
        /// </summary>
        public bool SoloDos => Spazio == 2;
    }
}
