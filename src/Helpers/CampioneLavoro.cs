using System;
using BraleTra.Services;

namespace BraleTra.Helpers
{
    /// <summary>
    /// Conta il lavoro di una passata Rapida — dei punti e degli altri passi — mentre si
    /// fa, per darne un <b>ritmo</b>: i file al secondo e, se c'è, quanto si libera.
    ///
    /// <c>_quanti</c> e <c>_byte</c> sono <c>long</c> per leggerli e scriverli con
    /// <c>Interlocked</c> da qualunque thread — il lavoro sta sul suo, la finestra sul
    /// suo — così nessuno si arrabatta con le letture sfasate.
    /// </summary>
    public sealed class CampioneLavoro
    {
        /// <summary>
        /// Starts empty so File never reads null before the first Su.
        /// </summary>
        private string _file = "";
        private long _byte;
        private long _quanti;
        public bool Copia { get; init; }

        /// <summary>Cosa sta facendo ora. Scritto altrove, letto di volta in volta dalla finestra.</summary>
        public string File => System.Threading.Volatile.Read(ref _file);

        /// <summary>Quanto lavoro è stato fatto finora: i byte e quanti file.</summary>
        public long Byte => System.Threading.Interlocked.Read(ref _byte);
        public long Quanti => System.Threading.Interlocked.Read(ref _quanti);

        /// <summary>
        /// A null file keeps the previous value shown.
        /// </summary>
        public void Su(string? file) { if (file is not null) System.Threading.Volatile.Write(ref _file, file); }

        /// <summary>Va avanti di queste unità (file, e tanti byte) — chiamato dai conteggiatori,
        /// che contano per conto loro.</summary>
        public void Fatti(long quanti, long byteFatti)
        {
            // Zero deltas skip the interlocked write.
            if (quanti != 0) System.Threading.Interlocked.Add(ref _quanti, quanti);
            if (byteFatti != 0) System.Threading.Interlocked.Add(ref _byte, byteFatti);
        }

        /// <summary>
        /// Il cammino di un file accorciato a mano.
        /// </summary>
        public static string PercorsoCorto(string percorso, int massimo = 60)
        {
            // A null path returns an empty string; paths within the limit come back unchanged.
            if (string.IsNullOrEmpty(percorso) || percorso.Length <= massimo) return percorso ?? "";
            var nome = System.IO.Path.GetFileName(percorso.TrimEnd('\\'));
            var sopra = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(percorso.TrimEnd('\\')) ?? "");
            var radice = (System.IO.Path.GetPathRoot(percorso) ?? "").TrimEnd('\\');
            // First try keeps root, parent folder and name: "C:\…\Temp\x.log".
            var corto = $@"{radice}\…\{(sopra.Length > 0 ? sopra + @"\" : "")}{nome}";
            if (corto.Length <= massimo) return corto;
            // Then drops the parent folder.
            corto = $@"{radice}\…\{nome}";
            if (corto.Length <= massimo) return corto;
            // Last resort splits the name around an ellipsis: with massimo 20 and root "C:" there
            // are 15 characters, 7 from the start and 7 from the end. The floor of 8 can still
            // exceed a short name.
            var rimane = Math.Max(8, massimo - radice.Length - 3);
            var testa = (rimane - 1) / 2;
            var coda = rimane - 1 - testa;
            return $@"{radice}\…\" + nome[..testa] + "…" + nome[^coda..];
        }

        /// <summary>La si scrive di seguito ai titoli: "546 file al secondo · 5,9 GB liberati".</summary>
        public static string TestoRitmo(bool copia, double fileAlSecondo, double byteAlSecondo, long quanti, long byteTotali)
        {
            // Nothing counted and nothing freed gives an empty string, so no rate is shown.
            if (quanti <= 0 && byteTotali <= 0) return "";
            var liberati = CleanupService.FormatBytes(byteTotali);
            if (copia)
                return Loc.N((int)Math.Min(quanti, int.MaxValue), "{1}/s · 1 file copiato · {2}", "{1}/s · {3} file copiati · {2}", "{1}/s · 1 file copied · {2}", "{1}/s · {3} files copied · {2}",
                    CleanupService.FormatBytes((long)Math.Max(0, byteAlSecondo)), liberati, quanti.ToString("N0"));
            // Negative rates show as zero; the count is capped to int for plural selection only.
            var f = (long)Math.Max(0, fileAlSecondo);
            return Loc.N((int)Math.Min(f, int.MaxValue), "1 file al secondo · {1} liberati", "{2} file al secondo · {1} liberati", "1 file per second · {1} freed", "{2} files per second · {1} freed", liberati, f.ToString("N0"));
        }

        /// <summary>
        /// Overwrites the running counts with final totals, unlike Fatti, which adds.
        /// </summary>
        public void Totali(long quanti, long byteFatti)
        {
            System.Threading.Interlocked.Exchange(ref _quanti, quanti);
            System.Threading.Interlocked.Exchange(ref _byte, byteFatti);
        }
    }
}
