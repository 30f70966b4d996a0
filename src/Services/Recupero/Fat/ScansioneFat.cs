/*
 * Walks the directory tree of a FAT12, FAT16 or FAT32 volume breadth-first and reports the deleted
 * entries it meets, with how much of each one's content is still in free clusters. Visita dequeues
 * one folder at a time, LeggiCartella turns it into raw bytes, and LeggiVoci parses its 32-byte
 * entries, queuing subfolders and building a FileRecuperabile for every entry that is deleted or
 * lies under a deleted folder. The queue, the set of clusters already read and the cached FAT
 * blocks of TabellaFat are shared by every folder of one scan. CartelleRimaste runs the same walk
 * and keeps only the folders.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using BraleTra.Helpers;

namespace BraleTra.Services.Recupero.Fat
{
    /// <summary>
    /// Ritrovamento delle voci cancellate su FAT12, FAT16 e FAT32: visita delle cartelle dalla
    /// radice (anche di quelle cancellate, lette come blocco contiguo finché il loro spazio è
    /// libero) e raccolta dei file e delle cartelle la cui voce è segnata come cancellata (primo
    /// byte 0xE5), con quanto del loro contenuto è ancora sul disco.
    /// </summary>
    public sealed class ScansioneFat
    {
        /// <summary>
        /// Caps that bound one scan: the depth a queued subfolder may reach, the number of folders
        /// dequeued, and the bytes read from one folder, which LeggiCartella turns into a cluster
        /// count.
        /// </summary>
        private const int ProfonditaMassima = 32;
        private const int CartelleMassime = 50000;
        private const long ByteMassimiCartella = 4 * 1024 * 1024;

        /// <summary>
        /// The long-name value is compared as a whole attribute byte, while the label and folder
        /// values are tested as single bits.
        /// </summary>
        private const byte Cancellata = 0xE5;
        private const byte AttributoNomeLungo = 0x0F;
        private const byte AttributoEtichetta = 0x08;
        private const byte AttributoCartella = 0x10;

        /// <summary>
        /// A queued folder: where it starts, its path from the root, its depth, and whether it or
        /// any folder above it was deleted.
        /// </summary>
        private sealed class Cartella
        {
            public uint PrimoCluster;       // 0: la radice fissa di FAT12/16
            public string Percorso = "";
            public int Profondita;
            public bool Cancellata;
        }

        /// <summary>Scansiona il volume e restituisce i file e le cartelle cancellati trovati.</summary>
        public IList<FileRecuperabile> Scansiona(
            ILettoreVolume lettore, GeometriaFat geometria,
            string prefissoPercorso = "",
            IProgress<AvanzamentoScansione>? avanzamento = null, CancellationToken annulla = default,
            IProgress<FileRecuperabile>? trovato = null,
            FiltroCartella? soloCartella = null)
            => Visita(lettore, geometria, prefissoPercorso, avanzamento, annulla, trovato, soloCartella);

        /// <summary>Le sole cartelle cancellate: la ricerca per firme non le trova.</summary>
        public IList<FileRecuperabile> CartelleRimaste(ILettoreVolume lettore, GeometriaFat geometria,
            string prefissoPercorso = "", CancellationToken annulla = default)
        {
            var cartelle = new List<FileRecuperabile>();
            foreach (var f in Visita(lettore, geometria, prefissoPercorso, null, annulla, null, null))
                if (f.Cartella) cartelle.Add(f);
            return cartelle;
        }

        /// <summary>
        /// The queue makes the walk breadth-first; a null content skips the folder but still counts
        /// towards CartelleMassime.
        /// </summary>
        private static IList<FileRecuperabile> Visita(ILettoreVolume lettore, GeometriaFat g, string prefissoPercorso,
            IProgress<AvanzamentoScansione>? avanzamento, CancellationToken annulla,
            IProgress<FileRecuperabile>? trovato, FiltroCartella? soloCartella)
        {
            if (lettore == null) throw new ArgumentNullException(nameof(lettore));
            if (g == null) throw new ArgumentNullException(nameof(g));
            prefissoPercorso ??= "";

            var tabella = new TabellaFat(lettore, g);
            var trovati = new List<FileRecuperabile>();
            var daVisitare = new Queue<Cartella>();
            var visti = new HashSet<uint>();
            // FAT32 keeps the root in an ordinary cluster chain, while FAT12/16 have a fixed root
            // area, marked here by cluster 0.
            daVisitare.Enqueue(new Cartella { PrimoCluster = g.Tipo == TipoFilesystem.Fat32 ? g.ClusterRoot : 0 });
            int lette = 0;
            double reso = 0;

            // When the folder cap is reached, whatever is still queued is never read and the
            // entries found so far are returned.
            while (daVisitare.Count > 0 && lette < CartelleMassime)
            {
                annulla.ThrowIfCancellationRequested();
                var cartella = daVisitare.Dequeue();
                lette++;
                if (avanzamento != null)
                {
                    // Same measure as exFAT: folders read over folders read plus queued, never backwards.
                    double val = Math.Min(99, lette * 100.0 / Math.Max(1, lette + daVisitare.Count));
                    if (val > reso) reso = val;
                    avanzamento.Report(new AvanzamentoScansione
                    {
                        Fase = Loc.T("Lettura delle cartelle: {0}", "Reading the folders: {0}",
                            cartella.Percorso.Length == 0 ? "\\" : cartella.Percorso),
                        Trovati = trovati.Count,
                        Percentuale = reso,
                    });
                }

                // Null when the root area is empty, the cluster is not valid, it was already read,
                // or a deleted folder fails its check.
                byte[]? contenuto = LeggiCartella(lettore, g, tabella, cartella, visti);
                if (contenuto == null) continue;
                LeggiVoci(contenuto, cartella, g, tabella, lettore, prefissoPercorso, soloCartella,
                    trovati, trovato, daVisitare, annulla);
            }
            return trovati;
        }

        private static byte[]? LeggiCartella(ILettoreVolume lettore, GeometriaFat g, TabellaFat tabella,
            Cartella cartella, HashSet<uint> visti)
        {
            // The fixed root is read in one block of VociRoot entries of 32 bytes each.
            if (cartella.PrimoCluster == 0)
            {
                if (g.VociRoot <= 0) return null;
                return LettureVolume.Blocco(lettore, g.InizioRootFisso, g.VociRoot * 32);
            }
            if (!g.ClusterValido(cartella.PrimoCluster)) return null;

            // With 4096-byte clusters this gives 4 MiB / 4096 = 1024 clusters; a cluster larger
            // than 4 MiB still allows one.
            int massimi = (int)Math.Max(1L, ByteMassimiCartella / Math.Max(1L, g.ByteCluster));
            var dati = new List<byte>();
            uint c = cartella.PrimoCluster;
            // visti.Add fails on a cluster already read in this scan, which ends a chain that
            // loops back and stops a folder reached twice from being read again.
            for (int n = 0; n < massimi && g.ClusterValido(c) && visti.Add(c); n++)
            {
                byte[] blocco = LettureVolume.Blocco(lettore, g.PosizioneCluster(c), (int)g.ByteCluster);
                // Una cartella cancellata vale solo se il suo primo cluster è libero e comincia
                // ancora con la voce ".": altrimenti il suo spazio è già stato riusato.
                if (n == 0 && cartella.Cancellata
                    && (!tabella.Libero(c) || blocco[0] != (byte)'.' || blocco[1] != (byte)' ')) return null;
                dati.AddRange(blocco);
                if (cartella.Cancellata)
                {
                    // La catena di una cartella cancellata è azzerata: si prosegue sul cluster
                    // seguente finché è libero e la cartella non è finita (voce a zero).
                    if (FinisceQui(blocco)) break;
                    // A deleted folder is assumed to continue in the cluster with the next number,
                    // since its chain no longer says where it goes.
                    c++;
                    if (!g.ClusterValido(c) || !tabella.Libero(c)) break;
                }
                else
                {
                    // Successivo gives 0 when the chain ends, and the loop condition then tests
                    // that value with ClusterValido.
                    c = tabella.Successivo(c);
                }
            }
            return dati.Count > 0 ? dati.ToArray() : null;
        }

        /// <summary>
        /// True if any entry in the block starts with a zero byte; the caller keeps this block and
        /// stops reading further clusters.
        /// </summary>
        private static bool FinisceQui(byte[] blocco)
        {
            for (int i = 0; i + 32 <= blocco.Length; i += 32)
                if (blocco[i] == 0) return true;
            return false;
        }

        /// <summary>
        /// Long-name parts pile up until the short entry they belong to; the list is replaced at
        /// every other entry, so stray parts never attach to a later name.
        /// </summary>
        private static void LeggiVoci(byte[] contenuto, Cartella cartella, GeometriaFat g, TabellaFat tabella,
            ILettoreVolume lettore, string prefissoPercorso, FiltroCartella? soloCartella,
            List<FileRecuperabile> trovati, IProgress<FileRecuperabile>? trovato,
            Queue<Cartella> daVisitare, CancellationToken annulla)
        {
            // Le parti del nome lungo lette finora, in ordine di disco (l'ultima parte viene prima).
            var nomeLungo = new List<(string Parte, byte Controllo)>();
            for (int i = 0; i + 32 <= contenuto.Length; i += 32)
            {
                annulla.ThrowIfCancellationRequested();
                byte primo = contenuto[i];
                if (primo == 0) break; // fine della cartella
                byte attributi = contenuto[i + 11];
                if (attributi == AttributoNomeLungo)
                {
                    nomeLungo.Add((ParteNomeLungo(contenuto, i), contenuto[i + 13]));
                    continue;
                }
                var parti = nomeLungo;
                nomeLungo = new List<(string, byte)>();
                // Volume labels are skipped only after the long-name parts are taken, so their
                // parts are discarded too.
                if ((attributi & AttributoEtichetta) != 0) continue;
                if (primo == (byte)'.') continue; // "." e ".."

                bool cancellata = primo == Cancellata;
                string nome = Nome(contenuto, i, parti, cancellata);
                if (nome.Length == 0) continue;

                bool directory = (attributi & AttributoCartella) != 0;
                // The low 16 bits of the first cluster sit at offset 26; only FAT32 adds the high
                // 16 bits from offset 20, so high 0x0001 and low 0x0002 give cluster 0x00010002.
                uint primoCluster = LettureVolume.U16(contenuto, i + 26);
                if (g.Tipo == TipoFilesystem.Fat32) primoCluster |= (uint)LettureVolume.U16(contenuto, i + 20) << 16;
                // In the root the folder path is "\" and the entry path "\nome"; inside "\A" they
                // are "\A" and "\A\nome".
                string percorsoCartella = cartella.Percorso.Length == 0 ? "\\" : cartella.Percorso;
                string percorsoVoce = (cartella.Percorso.Length == 0 ? "" : cartella.Percorso) + "\\" + nome;
                // The flag is passed on to queued subfolders, so everything below a deleted folder
                // is reported even when its own entry is not marked deleted.
                bool dentroCancellata = cancellata || cartella.Cancellata;

                // Live folders are queued as well, because deleted entries can sit inside them.
                if (directory && cartella.Profondita + 1 <= ProfonditaMassima && g.ClusterValido(primoCluster))
                    daVisitare.Enqueue(new Cartella
                    {
                        PrimoCluster = primoCluster,
                        Percorso = percorsoVoce,
                        Profondita = cartella.Profondita + 1,
                        Cancellata = dentroCancellata,
                    });

                // Delle voci vive si visitano le cartelle, ma non si riportano.
                if (!dentroCancellata) continue;
                // The filter is tested on the folder holding the entry, with the volume prefix in
                // front.
                if (soloCartella != null && !soloCartella.Dentro(prefissoPercorso + percorsoCartella)) continue;

                var voce = new FileRecuperabile
                {
                    Nome = nome,
                    PercorsoOriginale = prefissoPercorso + percorsoCartella,
                    Cartella = directory,
                    Dimensione = directory ? 0 : LettureVolume.U32(contenuto, i + 28),
                    DataModifica = DataOra(LettureVolume.U16(contenuto, i + 24), LettureVolume.U16(contenuto, i + 22)),
                    Estensione = directory ? "" : TipiFile.Estensione(nome),
                    Categoria = directory ? TipiFile.Altro : TipiFile.Categoria(nome),
                    Origine = OrigineRitrovamento.VoceCancellata,
                };
                if (directory) ValutaCartella(voce, primoCluster, g, tabella);
                else ValutaContenuto(voce, primoCluster, g, tabella, lettore);
                trovati.Add(voce);
                trovato?.Report(voce);
            }
        }

        /// <summary>
        /// Il nome lungo se le sue parti tornano con la voce breve (il codice di controllo), altrimenti
        /// il nome breve 8.3. Di una voce cancellata il primo carattere del nome breve è perso: lo
        /// si ricava dal codice di controllo del nome lungo, o diventa "_".
        /// </summary>
        private static string Nome(byte[] dati, int i, List<(string Parte, byte Controllo)> parti, bool cancellata)
        {
            var breve = new byte[11];
            Array.Copy(dati, i, breve, 0, 11);
            // On a live entry a first byte of 0x05 stands for a real 0xE5, which must be restored
            // before the checksum is computed.
            if (!cancellata && breve[0] == 0x05) breve[0] = Cancellata; // 0x05 sta per un vero 0xE5
            string lungo = "";
            // The long name is used only if every part carries the same checksum as the first
            // part.
            if (parti.Count > 0 && parti.TrueForAll(p => p.Controllo == parti[0].Controllo))
            {
                var sb = new StringBuilder();
                // Parts are appended last to first, because the final part of the name is stored
                // first on disk.
                for (int k = parti.Count - 1; k >= 0; k--) sb.Append(parti[k].Parte);
                if (!cancellata)
                {
                    if (Controllo(breve) == parti[0].Controllo) lungo = sb.ToString();
                }
                else
                {
                    // Each candidate first byte from 0x21 upwards is tried, and the first one
                    // whose checksum matches the long name's is kept.
                    for (int c = 0x21; c < 0x100 && lungo.Length == 0; c++)
                    {
                        breve[0] = (byte)c;
                        if (Controllo(breve) == parti[0].Controllo) lungo = sb.ToString();
                    }
                    if (lungo.Length == 0) breve[0] = (byte)'_';
                }
            }
            else if (cancellata) breve[0] = (byte)'_';
            if (lungo.Trim().Length > 0) return lungo.Trim();

            string radice = Encoding.Latin1.GetString(breve, 0, 8).TrimEnd();
            string estensione = Encoding.Latin1.GetString(breve, 8, 3).TrimEnd();
            // An empty result makes LeggiVoci skip the entry.
            if (radice.Length == 0 || radice.IndexOf('\0') >= 0) return "";
            return estensione.Length == 0 ? radice : radice + "." + estensione;
        }

        private static byte Controllo(byte[] breve)
        {
            byte somma = 0;
            // Each step rotates the running sum right by one bit and adds the next byte; the cast
            // to byte keeps the sum modulo 256.
            foreach (byte b in breve) somma = (byte)((((somma & 1) << 7) | (somma >> 1)) + b);
            return somma;
        }

        private static string ParteNomeLungo(byte[] dati, int i)
        {
            var sb = new StringBuilder();
            // A long-name entry holds 13 UTF-16 characters: 5 from offset 1, 6 from offset 14 and
            // 2 from offset 28; a zero ends the name and 0xFFFF fills the unused slots.
            foreach (var (da, quanti) in new[] { (1, 5), (14, 6), (28, 2) })
                for (int k = 0; k < quanti; k++)
                {
                    ushort c = LettureVolume.U16(dati, i + da + k * 2);
                    if (c == 0 || c == 0xFFFF) return sb.ToString();
                    sb.Append((char)c);
                }
            return sb.ToString();
        }

        private static void ValutaCartella(FileRecuperabile voce, uint primoCluster, GeometriaFat g, TabellaFat tabella)
        {
            if (g.ClusterValido(primoCluster) && tabella.Libero(primoCluster))
            {
                voce.Stato = StatoRecupero.Recuperabile;
                // The zero-length piece records only where the folder's first cluster lies on the
                // volume.
                voce.Tratti.Add(new TrattoDati(g.PosizioneCluster(primoCluster), 0));
            }
            else
            {
                voce.Stato = StatoRecupero.Sovrascritto;
                voce.Nota = Loc.T("Lo spazio di questa cartella è già stato occupato da altri dati.",
                    "The space of this folder has been reassigned to other data.");
            }
        }

        private static void ValutaContenuto(FileRecuperabile voce, uint primoCluster, GeometriaFat g,
            TabellaFat tabella, ILettoreVolume lettore)
        {
            // Un file vuoto non ha contenuto da perdere.
            if (voce.Dimensione == 0)
            {
                voce.Stato = StatoRecupero.Recuperabile;
                return;
            }
            if (!g.ClusterValido(primoCluster))
            {
                voce.Stato = StatoRecupero.Sovrascritto;
                voce.Nota = Loc.T("La posizione del contenuto di questo file non è più registrata sul disco.",
                    "The location of the content is no longer stored in the file system.");
                return;
            }

            // Cancellando, FAT azzera la catena: del file resta solo il primo cluster, e il resto si
            // cerca nei cluster che seguono, finché sono liberi.
            long necessari = (voce.Dimensione + g.ByteCluster - 1) / g.ByteCluster;
            long liberi = 0;
            // Only clusters that directly follow the first one are counted, stopping at the first
            // one that is in use or not valid.
            for (long i = 0; i < necessari; i++)
            {
                uint c = (uint)(primoCluster + i);
                if (!g.ClusterValido(c) || !tabella.Libero(c)) break;
                liberi++;
            }
            if (liberi == 0)
            {
                voce.Stato = StatoRecupero.Sovrascritto;
                voce.Nota = Loc.T("Lo spazio di questo file è già stato occupato da altri dati.", "The space occupied by the file has been reassigned to other data.");
                return;
            }
            // For 10000 bytes with 4096-byte clusters, 3 are needed; if only 2 are free, 8192
            // bytes are available and the state is Parziale.
            long disponibili = Math.Min(voce.Dimensione, liberi * g.ByteCluster);
            voce.ByteDisponibili = disponibili;
            voce.Tratti.Add(new TrattoDati(g.PosizioneCluster(primoCluster), disponibili));
            if (liberi >= necessari) voce.Stato = StatoRecupero.Recuperabile;
            else
            {
                voce.Stato = StatoRecupero.Parziale;
                voce.Nota = Loc.T("Parte dello spazio del file è stata riassegnata ad altri dati: ne restano {0} su {1}.",
                    "Part of the file space has been reassigned to other data: {0} of {1} are left.",
                    RegoleDiSicurezza.Misura(disponibili), RegoleDiSicurezza.Misura(voce.Dimensione));
            }
            // Reached only when at least the first cluster is free, so a Tratto has always been
            // recorded before this call.
            ProvaDelContenuto.Declassa(voce, lettore);
        }

        /// <summary>Data e ora FAT: anni dal 1980, secondi a passi di due.</summary>
        private static DateTime? DataOra(ushort data, ushort ora)
        {
            // A zero date means none was stored; fields out of range, such as month 0, make the
            // DateTime constructor throw, which also yields null.
            if (data == 0) return null;
            try
            {
                // The date keeps the year in bits 9 and up, the month in bits 5-8 and the day in
                // bits 0-4; the time keeps hours from bit 11, minutes in bits 5-10 and half the
                // seconds in bits 0-4, so a stored 15 means 30 seconds.
                return new DateTime(1980 + (data >> 9), (data >> 5) & 0x0F, data & 0x1F,
                    ora >> 11, (ora >> 5) & 0x3F, (ora & 0x1F) * 2);
            }
            catch { return null; }
        }
    }
}
