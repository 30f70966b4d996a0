/*
 * Reads the volume's change journal through DeviceIoControl and returns only the deletion records,
 * newest first. Eliminazioni opens the volume by drive letter and asks InterrogaGiornale for the
 * journal identifier. It then calls LeggiBlocco repeatedly, each time starting from the USN the
 * previous block reported, and hands each block to LeggiVoci to decode. A failure along the way
 * ends the read with whatever has been collected so far rather than an error; only cancellation
 * propagates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BraleTra.Services.Recupero.Ntfs
{
    /// <summary>Una registrazione del giornale: quale file, quando, e cosa è successo.</summary>
    public sealed class VoceGiornale
    {
        /// <summary>
        /// Record number only: LeggiVoci masks off the top 16 bits (the sequence number) of the
        /// file reference, and RecordPadre is derived the same way.
        /// </summary>
        public long RecordFile { get; set; }
        public long RecordPadre { get; set; }
        public string Nome { get; set; } = "";
        public DateTime Quando { get; set; }
        public uint Motivi { get; set; }

        /// <summary>True se il motivo registrato include una cancellazione.</summary>
        public bool Eliminazione => (Motivi & GiornaleUsn.MotivoEliminazione) != 0;
    }

    /// <summary>
    /// Legge il giornale delle modifiche del volume (USN journal) tramite FSCTL_READ_USN_JOURNAL.
    /// È la via migliore per sapere COSA è successo a un file: è il servizio del sistema a
    /// registrare creazioni, rinomine, scritture e cancellazioni, anche a file già scomparsi.
    /// Se il giornale non è disponibile (è una funzione opzionale di NTFS, spesso disattivata
    /// sui dischi USB), restituisce vuoto senza errori.
    /// </summary>
    public sealed class GiornaleUsn
    {
        /// <summary>
        /// A record can carry several reason bits at once, so Eliminazione tests this bit with a
        /// mask, not with equality.
        /// </summary>
        public const uint MotivoEliminazione = 0x00000200;

        /// <summary>
        /// The sequential layout mirrors the native input structure field by field, so reordering
        /// or retyping a field changes the bytes LeggiBlocco sends.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct READ_USN_JOURNAL_DATA
        {
            public long StartUsn;
            public uint ReasonMask;
            public uint ReturnOnlyOnClose;
            public ulong Timeout;
            public ulong BytesToWaitFor;
            public ulong UsnJournalID;
        }

        /// <summary>
        /// Filled by InterrogaGiornale; only UsnJournalID is used, to tie each read request to the
        /// active journal.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct USN_JOURNAL_DATA
        {
            public ulong UsnJournalID;
            public long FirstUsn;
            public long NextUsn;
            public long LowestValidUsn;
            public long MaxUsn;
            public ulong MaximumSize;
            public ulong AllocationDelta;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string nome, uint accesso, uint condivisione,
            IntPtr sicurezza, uint creazione, uint attributi, IntPtr modello);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle presa, uint codice,
            IntPtr dentro, uint dentroLen, IntPtr fuori, uint fuoriLen, out uint tornati, IntPtr sovrapposto);

        private const uint GENERIC_READ = 0x80000000;
        private const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3;
        private const uint FSCTL_QUERY_USN_JOURNAL = 0x000900F4;
        private const uint FSCTL_READ_USN_JOURNAL = 0x000900BB;
        private const int ByteBuffer = 512 * 1024;

        /// <summary>
        /// Restituisce le cancellazioni registrate sul volume <paramref name="unita"/> (es. "C"),
        /// dalla più recente alla più antica, fino a <paramref name="massimo"/>. Nessuna e nessun
        /// errore se il giornale non c'è o non si apre.
        /// </summary>
        public IList<VoceGiornale> Eliminazioni(string unita, int massimo = 20000, System.Threading.CancellationToken annulla = default)
        {
            var risultato = new List<VoceGiornale>();
            if (string.IsNullOrWhiteSpace(unita)) return risultato;
            // Mentre dura una prova automatica non si apre la presa su nessun disco.
            if (AccessoAiDischi.SottoProveAutomatiche) return risultato;
            // Reduces inputs such as C, C:, C:\ or \\.\C: to the bare letter; only its first
            // character then builds the device path \\.\C:.
            string lettera = unita.Trim().Replace(@"\\.\", "").Replace(@"\", "").Replace(":", "");
            if (lettera.Length == 0) return risultato;

            using SafeFileHandle presa = CreateFile(@"\\.\" + lettera[..1].ToUpperInvariant() + ":",
                GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (presa.IsInvalid) return risultato;

            // This fails when the journal is not active on the volume, and then nothing is read.
            if (!InterrogaGiornale(presa, out USN_JOURNAL_DATA giornale)) return risultato;

            // A ReasonMask with all bits set returns every record, and deletions are filtered in
            // the loop. Zero Timeout and BytesToWaitFor make the call return at once at the end of
            // the journal instead of waiting.
            var richiesta = new READ_USN_JOURNAL_DATA
            {
                StartUsn = 0, // 0 = dall'inizio del giornale conservato
                ReasonMask = 0xFFFFFFFF,
                ReturnOnlyOnClose = 0,
                Timeout = 0, BytesToWaitFor = 0,
                UsnJournalID = giornale.UsnJournalID,
            };

            var buffer = new byte[ByteBuffer];
            try
            {
                // massimo is not changed inside, so this only skips reading when it is zero or
                // negative; the loop ends on a short or failed read.
                while (massimo > 0)
                {
                    annulla.ThrowIfCancellationRequested();
                    int letti = LeggiBlocco(presa, ref richiesta, buffer);
                    // Zero means the read failed; exactly 8 means only the next-USN header came
                    // back, which is the end of the journal.
                    if (letti <= 8) break;
                    // The first 8 bytes hold the USN to continue from, so the next call resumes
                    // after the last record of this block.
                    richiesta.StartUsn = BitConverter.ToInt64(buffer, 0);
                    foreach (var voce in LeggiVoci(buffer, 8, letti))
                    {
                        if (!voce.Eliminazione) continue;
                        risultato.Add(voce);
                    }
                    // The journal runs oldest to newest, so trimming from the front keeps the
                    // latest deletions: with massimo 3 and five collected, the first two are
                    // dropped.
                    if (risultato.Count > massimo) risultato.RemoveRange(0, risultato.Count - massimo);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { /* giornale disattivato o illeggibile: pazienza */ }

            // Reversing after the trim gives newest first, and it also applies to a partial list
            // left by a swallowed error.
            risultato.Reverse(); // dalla più recente
            return risultato;
        }

        /// <summary>Decodifica le voci contenute in un blocco restituito da FSCTL_READ_USN_JOURNAL.</summary>
        internal static IList<VoceGiornale> LeggiVoci(byte[] buffer, int inizio, int fine)
        {
            var risultato = new List<VoceGiornale>();
            if (buffer is null) return risultato;
            int p = inizio;
            // This caps the number of records decoded per call at 200000, independent of the
            // length checks.
            int cautela = 0;
            // 60 bytes is the fixed part of a record before its name.
            while (p + 60 <= fine && cautela++ < 200000)
            {
                int lungVoce = (int)LettureVolume.U32(buffer, p);
                // A length below the fixed part or past fine means the rest of the block can't be
                // trusted, so decoding stops there.
                if (lungVoce < 60 || p + lungVoce > fine) break;
                ulong fileRef = LettureVolume.U64(buffer, p + 8);
                ulong padreRef = LettureVolume.U64(buffer, p + 16);
                long tempo = (long)LettureVolume.U64(buffer, p + 32);
                uint motivi = LettureVolume.U32(buffer, p + 40);
                // Name length and offset are in bytes, relative to the record start, and the name
                // is UTF-16.
                int lunNome = LettureVolume.U16(buffer, p + 56);
                int offNome = LettureVolume.U16(buffer, p + 58);
                string nome = "";
                // A name that would run past fine is left empty, but the record is still kept.
                if (lunNome > 0 && p + offNome + lunNome <= fine)
                    nome = Encoding.Unicode.GetString(buffer, p + offNome, lunNome);
                risultato.Add(new VoceGiornale
                {
                    RecordFile = (long)(fileRef & 0xFFFFFFFFFFFF),
                    RecordPadre = (long)(padreRef & 0xFFFFFFFFFFFF),
                    Nome = nome,
                    Quando = DaFiletime(tempo),
                    Motivi = motivi,
                });
                // lungVoce is at least 60 here, so p always advances.
                p += lungVoce;
            }
            return risultato;
        }

        private static DateTime DaFiletime(long valore)
        {
            if (valore <= 0) return DateTime.MinValue;
            // FromFileTimeUtc throws for values beyond DateTime's range, and those also map to
            // MinValue.
            try { return DateTime.FromFileTimeUtc(valore).ToLocalTime(); }
            catch { return DateTime.MinValue; }
        }

        private static bool InterrogaGiornale(SafeFileHandle presa, out USN_JOURNAL_DATA giornale)
        {
            giornale = default;
            // This unmanaged output block is sized to the structure and freed in finally on every
            // path.
            int n = Marshal.SizeOf(typeof(USN_JOURNAL_DATA));
            IntPtr ptr = Marshal.AllocHGlobal(n);
            try
            {
                if (!DeviceIoControl(presa, FSCTL_QUERY_USN_JOURNAL, IntPtr.Zero, 0, ptr, (uint)n, out _, IntPtr.Zero))
                    return false;
                giornale = (USN_JOURNAL_DATA)Marshal.PtrToStructure(ptr, typeof(USN_JOURNAL_DATA))!;
                return true;
            }
            catch { return false; }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        private static int LeggiBlocco(SafeFileHandle presa, ref READ_USN_JOURNAL_DATA richiesta, byte[] buffer)
        {
            // The request is marshalled afresh on every call because Eliminazioni advances
            // StartUsn between calls.
            int n = Marshal.SizeOf(typeof(READ_USN_JOURNAL_DATA));
            IntPtr ptrInput = Marshal.AllocHGlobal(n);
            // Pinning keeps the managed buffer at a fixed address while the kernel writes into it.
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(richiesta, ptrInput, false);
                if (!DeviceIoControl(presa, FSCTL_READ_USN_JOURNAL, ptrInput, (uint)n,
                        handle.AddrOfPinnedObject(), (uint)buffer.Length, out uint tornati, IntPtr.Zero))
                    return 0;
                return (int)tornati;
            }
            catch { return 0; }
            finally
            {
                // The pin and the unmanaged block are both released even when DeviceIoControl
                // fails or throws.
                handle.Free();
                Marshal.FreeHGlobal(ptrInput);
            }
        }
    }
}
