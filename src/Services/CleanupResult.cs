using System.Collections.Generic;
using BraleTra.Services;

namespace BraleTra.Services
{
    public class CleanupResult
    {
        public long BytesFreed { get; set; }
        public int FilesDeleted { get; set; }
        public int FilesSkipped { get; set; }
        public string FreedReadable => CleanupService.FormatBytes(BytesFreed);
        /// <summary>
        /// File e byte messi da parte: sono contati anche in BytesFreed.
        /// </summary>
        public int FilesMessiDaParte { get; set; }
        /// <summary>
        /// Part of BytesFreed, so it is subtracted again in BytesLiberatiDavvero.
        /// </summary>
        public long BytesMessiDaParte { get; set; }

        /// <summary>
        /// Lo spazio liberato al netto di quello messo da parte e di quello tornato alla
        /// riserva; mai sotto zero.
        /// </summary>
        public long BytesLiberatiDavvero =>
            System.Math.Max(0L, BytesFreed - BytesMessiDaParte - BytesTornatiAllaRiserva);

        /// <summary>
        /// Lo spazio tornato alla riserva, che Windows rialloca da se' quando serve.
        /// </summary>
        public long BytesTornatiAllaRiserva { get; set; }

        /// <summary>
        /// Counts are added and flags are OR-ed together; null parts and a null sequence are
        /// ignored, and an empty input gives an all-zero result.
        /// </summary>
        public static CleanupResult Somma(IEnumerable<CleanupResult> parti)
        {
            var risultato = new CleanupResult();
            foreach (var parte in parti ?? System.Linq.Enumerable.Empty<CleanupResult>())
            {
                if (parte == null) continue;
                risultato.BytesFreed += parte.BytesFreed;
                risultato.FilesDeleted += parte.FilesDeleted;
                risultato.FilesSkipped += parte.FilesSkipped;
                risultato.FilesMessiDaParte += parte.FilesMessiDaParte;
                risultato.BytesMessiDaParte += parte.BytesMessiDaParte;
                risultato.BytesTornatiAllaRiserva += parte.BytesTornatiAllaRiserva;
                risultato.ZonaSaltataPerDiscoPieno |= parte.ZonaSaltataPerDiscoPieno;
                risultato.Fermata |= parte.Fermata;
                risultato.GiaInCorso |= parte.GiaInCorso;
                // Names are merged without repeats, using exact case-sensitive matching.
                foreach (var nome in parte.ProgrammiAperti)
                    if (!risultato.ProgrammiAperti.Contains(nome)) risultato.ProgrammiAperti.Add(nome);
            }
            return risultato;
        }

        /// <summary>
        /// La zona è stata saltata perché il disco era troppo pieno: era una scelta, non un
        /// errore.
        /// </summary>
        public bool ZonaSaltataPerDiscoPieno { get; set; }

        /// <summary>
        /// Qualche file e` stato messo da parte.
        /// </summary>
        public bool ZonaUsata => FilesMessiDaParte > 0;

        /// <summary>Interrotta a mano (pulsante Ferma): il resto non è stato guardato.</summary>
        public bool Fermata { get; set; }

        /// <summary>
        /// Un'altra pulizia era gia' in corso nello stesso momento: questa non ha toccato
        /// nessun file.
        /// </summary>
        public bool GiaInCorso { get; set; }

        /// <summary>
        /// Programmi ancora aperti le cui zone sono state saltate. Si chiude il programma e si
        /// rilancia la pulizia per liberarle.
        /// </summary>
        public List<string> ProgrammiAperti { get; } = new();

    }
}
