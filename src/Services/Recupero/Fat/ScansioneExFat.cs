/*
 * Finds deleted files on an exFAT volume by walking directories breadth-first from the root
 * cluster. Each directory is read as a run of clusters, either taken in sequence or found by
 * following the FAT chain. Its bytes are split into 32-byte entries: file entry sets are decoded,
 * subdirectories (live or deleted) are queued, and deleted files become FileRecuperabile results.
 * The allocation bitmap is loaded once before the walk and then used to judge how many of a
 * deleted file's leading clusters are still free. A set of clusters already read is shared by
 * every directory read in one scan.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using BraleTra.Helpers;

namespace BraleTra.Services.Recupero.Fat
{
    /// <summary>
    /// Ritrovamento delle voci cancellate su exFAT: visita delle cartelle a partire dalla radice
    /// (anche di quelle cancellate, lette come blocco contiguo) e raccolta dei file marcati come
    /// non più in uso, con la valutazione di quanto del loro contenuto è ancora recuperabile.
    /// </summary>
    public sealed class ScansioneExFat
    {
        /// <summary>
        /// Caps that bound the walk: the deepest subfolder level that is queued, the most folders
        /// read per scan, the most bytes read for one folder, and the largest allocation bitmap
        /// accepted.
        /// </summary>
        private const int ProfonditaMassima = 32;
        private const int CartelleMassime = 50000;
        private const long ByteMassimiCartella = 16 * 1024 * 1024;
        private const long ByteMassimiMappa = 64 * 1024 * 1024;

        /// <summary>
        /// Per-call settings stored by Scansiona so that LeggiVoci can report each find as it
        /// happens and drop files outside the requested folder.
        /// </summary>
        private IProgress<FileRecuperabile>? _trovato;
        private FiltroCartella? _cartella;

        /// <summary>
        /// A folder waiting in the queue. Cancellata is inherited from any deleted ancestor, and
        /// ByteContenuto is the folder's recorded data length, used to size a read taken in
        /// sequence.
        /// </summary>
        private sealed class Cartella
        {
            public uint PrimoCluster;
            public string Percorso = "";
            public int Profondita;
            public bool Cancellata;
            public bool Contigua;
            public long ByteContenuto;
        }

        /// <summary>
        /// Entry type bytes as they appear on a live entry. Bit 7 is the in-use flag, so
        /// comparisons mask with 0x7F to match deleted entries too. SenzaCatena is the
        /// stream-extension flag meaning the data lies in consecutive clusters.
        /// </summary>
        private const byte TipoBitmap = 0x81;
        private const byte TipoFile = 0x85;
        private const byte TipoContenuto = 0xC0;
        private const byte TipoNome = 0xC1;
        private const ushort AttributoCartella = 0x10;
        private const byte SenzaCatena = 0x02;

        /// <summary>Scansiona il disco e restituisce i file cancellati trovati.</summary>
        public IList<FileRecuperabile> Scansiona(
            ILettoreVolume lettore, GeometriaExFat geometria,
            string prefissoPercorso = "",
            IProgress<AvanzamentoScansione>? avanzamento = null, CancellationToken annulla = default,
            IProgress<FileRecuperabile>? trovato = null,
            FiltroCartella? soloCartella = null)
        {
            // These are set before the argument checks, so a call that throws still replaces the
            // settings of the previous call.
            _trovato = trovato;
            _cartella = soloCartella;
            if (lettore == null) throw new ArgumentNullException(nameof(lettore));
            if (geometria == null) throw new ArgumentNullException(nameof(geometria));

            var trovati = new List<FileRecuperabile>();
            // The map may be null, and every later check treats null as unknown rather than free.
            var mappa = MappaOccupazione.Leggi(lettore, geometria);
            var daVisitare = new Queue<Cartella>();
            var visti = new HashSet<uint>();

            daVisitare.Enqueue(new Cartella { PrimoCluster = geometria.ClusterRoot, Percorso = "", Profondita = 0 });
            int cartelleLette = 0;
            double reso = 0;

            // Breadth-first order means shallow folders are read first. When the folder cap is
            // reached, any folders still queued are left unread and the results found so far are
            // returned.
            while (daVisitare.Count > 0 && cartelleLette < CartelleMassime)
            {
                annulla.ThrowIfCancellationRequested();
                var cartella = daVisitare.Dequeue();
                cartelleLette++;
                if (avanzamento != null)
                {
                    // Progress is folders read over folders read plus folders queued. With 3 read
                    // and 5 queued this gives 3*100/8 = 37.5. It is capped at 99 and never allowed
                    // to go down, since the queue can grow as the walk proceeds.
                    double val = cartelleLette * 100.0 / Math.Max(1, cartelleLette + daVisitare.Count);
                    if (val > 99) val = 99;
                    if (val > reso) reso = val;
                    avanzamento.Report(new AvanzamentoScansione
                    {
                        Fase = Loc.T(
                            "Lettura delle cartelle: {0}",
                            "Reading the folders: {0}",
                            new object[] { cartella.Percorso.Length == 0 ? "\\" : cartella.Percorso }),
                        Trovati = trovati.Count,
                        Percentuale = reso,
                    });
                }

                byte[]? contenuto = LeggiCartella(lettore, geometria, cartella, visti);
                if (contenuto == null || contenuto.Length < ProfonditaMassima) continue;

                LeggiVoci(contenuto, cartella, geometria, mappa, prefissoPercorso, trovati, daVisitare, annulla, lettore);
            }

            return trovati;
        }

        /// <summary>
        /// Collects the folder's clusters, reads them one cluster at a time into one buffer, and
        /// returns null if nothing was read.
        /// </summary>
        private static byte[]? LeggiCartella(ILettoreVolume lettore, GeometriaExFat g, Cartella cartella, HashSet<uint> visti)
        {
            if (!g.ClusterValido(cartella.PrimoCluster)) return null;
            var clusters = new List<uint>();
            // The most clusters read per folder. With 4096-byte clusters this is 16 MiB / 4096 =
            // 4096.
            int maxCluster = (int)Math.Max(1L, ByteMassimiCartella / Math.Max(1L, g.ByteCluster));

            // Deleted folders are read as consecutive clusters, whatever their flag says, instead
            // of following a FAT chain.
            if (cartella.Contigua || cartella.Cancellata)
            {
                // Rounds the data length up to whole clusters: 10000 bytes with 4096-byte clusters
                // gives (10000+4095)/4096 = 3. A length of zero still reads one cluster.
                long n = cartella.ByteContenuto > 0 ? (cartella.ByteContenuto + g.ByteCluster - 1) / g.ByteCluster : 1;
                for (long i = 0; i < n && i < maxCluster; i++)
                {
                    uint c = (uint)(cartella.PrimoCluster + i);
                    if (!g.ClusterValido(c)) break;
                    clusters.Add(c);
                }
            }
            else
            {
                clusters.AddRange(Catena(lettore, g, cartella.PrimoCluster, maxCluster));
            }

            var dati = new List<byte>();
            foreach (uint c in clusters)
            {
                // Reading stops at the first cluster already read in this scan, whether by this
                // folder or an earlier one. This keeps loops and folders reached twice from being
                // read again.
                if (!visti.Add(c)) break;
                long posizione = g.PosizioneCluster(c);
                if (posizione < 0) break;
                dati.AddRange(LettureVolume.Blocco(lettore, posizione, (int)g.ByteCluster));
                if (dati.Count >= ByteMassimiCartella) break;
            }
            return dati.Count > 0 ? dati.ToArray() : null;
        }

        /// <summary>
        /// Follows the FAT from primo, where each entry is 4 bytes at InizioFat + cluster*4. It
        /// stops at the massimo count, at an invalid cluster, or on revisiting a cluster already in
        /// the chain.
        /// </summary>
        private static IList<uint> Catena(ILettoreVolume lettore, GeometriaExFat g, uint primo, int massimo)
        {
            var catena = new List<uint>();
            var visitati = new HashSet<uint>();
            uint cluster = primo;
            while (catena.Count < massimo && g.ClusterValido(cluster) && visitati.Add(cluster))
            {
                catena.Add(cluster);
                uint successivo = LettureVolume.U32(LettureVolume.Blocco(lettore, g.InizioFat + cluster * 4L, 4), 0);
                // Values of 0xFFFFFFF8 and above end the chain, and values below 2 are not data
                // clusters, so both stop the walk.
                if (successivo >= 0xFFFFFFF8u || successivo < 2) break;
                cluster = successivo;
            }
            return catena;
        }

        private void LeggiVoci(byte[] contenuto, Cartella cartella, GeometriaExFat g,
            MappaOccupazione? mappa, string prefissoPercorso, List<FileRecuperabile> trovati,
            Queue<Cartella> daVisitare, CancellationToken annulla, ILettoreVolume lettore)
        {
            // Walks the buffer in 32-byte steps. The secondary entries of a set are stepped over
            // one at a time and skipped, because their masked type does not match the file entry
            // type.
            int i = 0;
            while (i + 32 <= contenuto.Length)
            {
                annulla.ThrowIfCancellationRequested();
                byte tipo = contenuto[i];
                if (tipo == 0) { i += 32; continue; }
                if ((tipo & 0x7F) != (TipoFile & 0x7F)) { i += 32; continue; }
                // A clear bit 7 on the file entry means the entry set is no longer in use.
                bool cancellata = (tipo & 0x80) == 0;
                // Byte 1 is the count of secondary entries. The first secondary entry must be the
                // stream extension, and the rest hold the name.
                int vociRestanti = contenuto[i + 1];
                if (vociRestanti < 1) { i += 32; continue; }
                int j = i + 32;
                if (j + 32 > contenuto.Length) break;
                byte tipoSec = contenuto[j];
                if ((tipoSec & 0x7F) != (TipoContenuto & 0x7F)) { i += 32; continue; }
                ushort attributi = LettureVolume.U16(contenuto, i + 4);
                bool directory = (attributi & AttributoCartella) != 0;
                DateTime? dataCrea = null;
            {
                uint tsCreazione = LettureVolume.U32(contenuto, i + 12);
                dataCrea = DataOra(tsCreazione);
            }
                // Fields read from the stream extension entry: the flags byte, the name length in
                // characters, the first cluster, and the data length.
                bool contigua = (contenuto[j + 1] & SenzaCatena) != 0;
                int lunghezzaNome = contenuto[j + 3];
                uint primoCluster = LettureVolume.U32(contenuto, j + 20);
                long dimensione = (long)LettureVolume.U64(contenuto, j + 24);
                string nome = LeggiNome(contenuto, j + 32, vociRestanti - 1, lunghezzaNome);
                if (nome.Length == 0) { i += 32; continue; }

                // Folders are queued whether they are live or deleted, so that deleted files
                // inside live folders and inside deleted ones are both reached.
                if (directory)
                {
                    if (cartella.Profondita + 1 <= ProfonditaMassima && g.ClusterValido(primoCluster))
                    {
                        daVisitare.Enqueue(new Cartella
                        {
                            PrimoCluster = primoCluster,
                            Percorso = Unisci(cartella.Percorso, nome),
                            Profondita = cartella.Profondita + 1,
                            Cancellata = cancellata || cartella.Cancellata,
                            Contigua = contigua,
                            ByteContenuto = dimensione,
                        });
                    }
                    i += 32;
                    continue;
                }

                // Live files are not reported, and neither are files reached only through an entry
                // whose set ends beyond the buffer.
                if (!cancellata) { i += 32; continue; }

                string percorso = prefissoPercorso + (cartella.Percorso.Length == 0 ? "\\" : cartella.Percorso);
                // The filter is tested on the folder path with the prefix applied, not on the file
                // name.
                if (_cartella != null && !_cartella.Dentro(percorso)) { i += 32; continue; }

                var voce = new FileRecuperabile
                {
                    Nome = nome,
                    PercorsoOriginale = percorso,
                    Dimensione = dimensione,
                    DataModifica = dataCrea,
                    DataEliminazione = null,
                    Estensione = TipiFile.Estensione(nome),
                    Categoria = TipiFile.Categoria(nome),
                    Origine = OrigineRitrovamento.VoceCancellata,
                };
                ValutaContenuto(voce, primoCluster, contigua, g, mappa, lettore);
                trovati.Add(voce);
                _trovato?.Report(voce);
                i += 32;
            }
        }

        /// <summary>
        /// Fills in Stato, ByteDisponibili, Tratti and Nota. Only the first run of clusters is
        /// considered, starting at primoCluster and counting forward.
        /// </summary>
        private static void ValutaContenuto(FileRecuperabile voce, uint primoCluster, bool contigua,
            GeometriaExFat g, MappaOccupazione? mappa, ILettoreVolume lettore)
        {
            // An empty file has nothing to lose, so it is recoverable at once.
            if (voce.Dimensione == 0)
            {
                voce.Stato = StatoRecupero.Recuperabile;
                voce.ByteDisponibili = 0;
                return;
            }
            if (primoCluster == 0 || !g.ClusterValido(primoCluster))
            {
                voce.Stato = StatoRecupero.Sovrascritto;
                voce.ByteDisponibili = 0;
                voce.Nota = Loc.T("La posizione del contenuto di questo file non è più registrata sul disco.",
                    "The location of the content is no longer stored in the file system.");
                return;
            }
            if (!contigua)
                voce.Nota = Loc.T("Il file non era registrato tutto di seguito sul disco: se ne conosce solo la parte iniziale.",
                    "The file wasn't recorded in one piece on the drive: only its first part is known.");

            // Clusters the file needs: 10000 bytes with 4096-byte clusters needs 3.
            long clusterNeeded = (voce.Dimensione + g.ByteCluster - 1) / g.ByteCluster;
            if (mappa == null)
            {
                voce.Stato = StatoRecupero.Sconosciuto;
                // Without a bitmap, the full size is assumed to lie in consecutive clusters from
                // the first one.
                voce.ByteDisponibili = voce.Dimensione;
                voce.Tratti.Add(new TrattoDati(g.PosizioneCluster(primoCluster), voce.Dimensione));
                voce.Nota = Aggiungi(voce.Nota, Loc.T("Mappa dello spazio occupato non disponibile: lo stato del contenuto non è verificabile.",
                    "Allocation map not available: the state of the content can't be verified."));
                return;
            }

            long liberi = 0;
            // Counts free clusters from the first one and stops at the first cluster that is in
            // use. A fragmented file is still counted as if its clusters were consecutive.
            for (long i = 0; i < clusterNeeded; i++)
            {
                uint c = (uint)(primoCluster + i);
                if (!g.ClusterValido(c) || mappa.Occupato(c)) break;
                liberi++;
            }
            if (liberi == 0)
            {
                voce.Stato = StatoRecupero.Sovrascritto;
                voce.ByteDisponibili = 0;
                voce.Nota = Aggiungi(voce.Nota, Loc.T("Lo spazio di questo file è già stato occupato da altri dati.", "The space occupied by the file has been reassigned to other data."));
                return;
            }
            // With 10000 bytes and 2 free clusters of 4096, the result is min(10000, 8192) = 8192
            // bytes, and the file is marked Parziale.
            long disponibili = Math.Min(voce.Dimensione, liberi * g.ByteCluster);
            voce.ByteDisponibili = disponibili;
            voce.Tratti.Add(new TrattoDati(g.PosizioneCluster(primoCluster), disponibili));
            if (liberi >= clusterNeeded)
            {
                voce.Stato = StatoRecupero.Recuperabile;
            }
            else
            {
                voce.Stato = StatoRecupero.Parziale;
                voce.Nota = Aggiungi(voce.Nota, Loc.T("Parte dello spazio del file è stata riassegnata ad altri dati: ne restano {0} su {1}.",
                    "Part of the file space has been reassigned to other data: {0} of {1} are left.",
                    new object[] { RegoleDiSicurezza.Misura(disponibili), RegoleDiSicurezza.Misura(voce.Dimensione) }));
            }
            // Reached only when the bitmap was read and at least one cluster is free. None of the
            // earlier return paths pass here.
            ProvaDelContenuto.Declassa(voce, lettore);
        }

        /// <summary>
        /// Each name entry holds 15 UTF-16 units starting at offset 2. A zero unit ends that entry
        /// only, and reading goes on with the next entry until a non-name type appears. The text is
        /// then cut to the recorded length and trimmed.
        /// </summary>
        private static string LeggiNome(byte[] dati, int posizione, int vociRestanti, int lunghezzaNome)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < vociRestanti && posizione + 32 <= dati.Length; i++, posizione += 32)
            {
                if ((dati[posizione] & 0x7F) != (TipoNome & 0x7F)) break;
                for (int k = 0; k < 15; k++)
                {
                    ushort carattere = LettureVolume.U16(dati, posizione + 2 + k * 2);
                    if (carattere == 0) break;
                    sb.Append((char)carattere);
                }
            }
            string risultato = sb.ToString();
            if (lunghezzaNome > 0 && lunghezzaNome < risultato.Length)
                risultato = risultato.Substring(0, lunghezzaNome);
            return risultato.Trim();
        }

        /// <summary>
        /// Unpacks a DOS-style timestamp. Bits 0-4 hold seconds divided by two, bits 5-10 the
        /// minute, 11-15 the hour, 16-20 the day, 21-24 the month, and 25-31 the years after 1980.
        /// A stored 10 in bits 0-4 gives 20 seconds. A zero value or any field out of range gives
        /// null.
        /// </summary>
        private static DateTime? DataOra(uint impacchettata)
        {
            if (impacchettata == 0) return null;
            int secondo = (int)(impacchettata & 0x1F) * 2;
            int minuto = (int)((impacchettata >> 5) & 0x3F);
            int ora = (int)((impacchettata >> 11) & 0x1F);
            int giorno = (int)((impacchettata >> 16) & 0x1F);
            int mese = (int)((impacchettata >> 21) & 0x0F);
            int anno = 1980 + (int)((impacchettata >> 25) & 0x7F);
            if (mese < 1 || mese > 12 || giorno < 1 || giorno > 31 || ora > 23 || minuto > 59 || secondo > 59) return null;
            // This catch covers days the month does not have, such as day 31 in a 30-day month.
            try { return new DateTime(anno, mese, giorno, ora, minuto, secondo); }
            catch { return null; }
        }

        /// <summary>
        /// The root is the empty path or a single backslash. Joining "" with "a" gives "\a", and
        /// joining "\a" with "b" gives "\a\b".
        /// </summary>
        private static string Unisci(string percorso, string nome)
        {
            if (string.IsNullOrEmpty(nome)) return percorso.Length == 0 ? "\\" : percorso;
            if (percorso.Length == 0 || percorso == "\\") return "\\" + nome;
            return percorso + "\\" + nome;
        }

        private static string Aggiungi(string testo, string nota)
        {
            if (string.IsNullOrEmpty(testo)) return nota;
            return testo + " " + nota;
        }

        /// <summary>
        /// Mappa dello spazio occupato del volume (bitmap di allocazione), usata per
        /// sapere se lo spazio di un file cancellato è stato riassegnato ad altri dati.
        /// </summary>
        internal sealed class MappaOccupazione
        {
            private byte[]? _bit;

            /// <summary>
            /// Bit n of the bitmap covers cluster n+2, counting from the lowest bit of each byte.
            /// Cluster 10 is bit 0 of byte 1. Clusters below 2, clusters past the end of the
            /// bitmap, and a missing bitmap all count as free.
            /// </summary>
            public bool Occupato(uint cluster)
            {
                if (_bit == null || cluster < 2) return false;
                long indice = cluster - 2;
                long byteIndice = indice / 8;
                if (byteIndice < 0 || byteIndice >= _bit.Length) return false;
                return (_bit[byteIndice] & (1 << (int)(indice % 8))) != 0;
            }

            /// <summary>
            /// Reads the root directory along its FAT chain and uses the first bitmap entry whose
            /// cluster and length pass the checks and from which some bytes can be read. Any
            /// exception, or no such entry, gives null.
            /// </summary>
            public static MappaOccupazione? Leggi(ILettoreVolume lettore, GeometriaExFat g)
            {
                try
                {
                    // The same per-folder byte cap as for normal folder reads bounds the root
                    // chain.
                    var cluster = Catena(lettore, g, g.ClusterRoot, (int)Math.Max(1L, ByteMassimiCartella / Math.Max(1L, g.ByteCluster)));
                    var visti = new HashSet<uint>();
                    var dati = new List<byte>();
                    foreach (var c in cluster)
                    {
                        if (!visti.Add(c)) break;
                        long pos = g.PosizioneCluster(c);
                        if (pos < 0) break;
                        dati.AddRange(LettureVolume.Blocco(lettore, pos, (int)g.ByteCluster));
                    }
                    var radice = dati.ToArray();
                    for (int i = 0; i + 32 <= radice.Length; i += 32)
                    {
                        if (radice[i] != TipoBitmap) continue;
                        uint primoCluster = LettureVolume.U32(radice, i + 20);
                        long lunghezza = (long)LettureVolume.U64(radice, i + 24);
                        // A bitmap larger than 64 MiB, an empty one, or one starting at an invalid
                        // cluster is skipped, and the search moves on to later entries.
                        if (!g.ClusterValido(primoCluster) || lunghezza <= 0 || lunghezza > ByteMassimiMappa) continue;
                        long pos = g.PosizioneCluster(primoCluster);
                        if (pos < 0) continue;
                        var blocco = LettureVolume.Blocco(lettore, pos, (int)lunghezza, out int letti);
                        if (letti > 0)
                            return new MappaOccupazione { _bit = blocco };
                    }
                }
                catch { }
                return null;
            }
        }
    }
}
