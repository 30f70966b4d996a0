using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using BraleTra.Helpers;
using BraleTra.Services.Recupero.Integrita;

namespace BraleTra.Services.Recupero.Firme;

/// <summary>
/// Scans the free zones of a volume for known file signatures and builds one recoverable file per
/// hit. Instances keep per-scan state and a per-category name counter, so a single instance is used
/// for one scan at a time.
/// </summary>
public sealed class ScansioneProfonda
{
    // Il volume é letto a blocchi, non uno per uno: le firme si cercano dentro ogni blocco.
    private const int ByteBlocco = 4 * 1024 * 1024;

    // Sovrapposizione tra un blocco e il successivo, cosí una firma sul confine non si perde.
    private const int ByteSovrapposizione = 64;

    // Tetto ai ritrovamenti per non riempire la memoria su un volume costellato di falsi positivi.
    private const int MassimiRitrovamenti = 200_000;

    // Un file più corto di un settore non si prende in considerazione.
    private const long MinimoByteFile = 512;

    private const int ByteSettore = 512;

    // Campioni letti lungo un file per cercare un tratto vuoto, e quanti byte ciascuno.
    private const int QuantiAssaggi = 128;
    private const int ByteAssaggio = 512;

    private IProgress<FileRecuperabile>? _trovato;
    private ILettoreVolume _lettore = null!;
    private long _byteUnita;

    // Distanze, dall'inizio di un settore, a cui una firma del catalogo può comparire.
    private readonly int[] _spostamenti;

    // Firme raggruppate per primo byte: in un punto si provano solo quelle che cominciano con il byte che vi si trova.
    private readonly List<FirmaFile>?[] _perPrimoByte = new List<FirmaFile>?[256];

    private readonly Dictionary<string, int> _contatori = new(StringComparer.Ordinal);

    /// <summary>
    /// Builds the two lookup tables once from the catalogue: the sorted distinct signature offsets
    /// used by Candidati, and the signatures bucketed by their first byte.
    /// </summary>
    public ScansioneProfonda()
    {
        var distinte = new SortedSet<int>();
        foreach (var f in CatalogoFirme.Tutte)
            distinte.Add(f.SpostamentoFirma);
        _spostamenti = new List<int>(distinte).ToArray();

        foreach (var f in CatalogoFirme.Tutte)
        {
            // Each signature is filed under the first byte of its Inizio, which assumes every
            // signature has at least one byte.
            var difetto = f.Inizio[0];
            var l = _perPrimoByte[difetto];
            if (l is null) { l = new List<FirmaFile>(); _perPrimoByte[difetto] = l; }
            l.Add(f);
        }
    }

    /// <summary>
    /// Returns the files found in order, stopping at 200,000. The optional trovato progress also
    /// reports each file as soon as it is accepted.
    /// </summary>
    public IList<FileRecuperabile> Scansiona(
        ILettoreVolume lettore,
        MappaSpazio mappa,
        IProgress<AvanzamentoScansione>? avanzamento = null,
        System.Threading.CancellationToken annulla = default,
        IProgress<FileRecuperabile>? trovato = null)
    {
        _trovato = trovato;
        if (lettore is null) throw new ArgumentNullException(nameof(lettore));
        if (mappa is null) throw new ArgumentNullException(nameof(mappa));

        var trovati = new List<FileRecuperabile>();
        _lettore = lettore;
        _byteUnita = lettore.Byte;
        byte[]? inMano = null;
        long doveComincia = 0;
        int quantiVeri = 0;
        // Reader handed to the signature and integrity checks. A range lying wholly inside the
        // block already in memory is copied from it; anything else is read from the volume, and a
        // short read is trimmed to the bytes actually obtained, so callers may receive fewer bytes
        // than requested.
        var scarta = new LettoreByte((posizione, quanti) =>
        {
            if (quanti <= 0 || posizione < 0) return Array.Empty<byte>();
            if (inMano is not null && posizione >= doveComincia && posizione + quanti <= doveComincia + quantiVeri)
            {
                var s = new byte[quanti];
                Array.Copy(inMano, (int)(posizione - doveComincia), s, 0, quanti);
                return s;
            }
            var completo = LettureVolume.Blocco(lettore, posizione, quanti, out int letti);
            if (letti >= completo.Length) return completo;
            var giusto = new byte[Math.Max(0, letti)];
            Array.Copy(completo, giusto, giusto.Length);
            return giusto;
        });

        // Solo gli spazi liberi del volume: nei blocchi occupati non ci sono file cancellati da trovare,
        // e cercarci dentro restituirebbe i file ancora presenti.
        long daFare = 0;
        // Zones are enumerated twice, first for the total used by the percentage, then for the
        // scan itself; both passes yield the same zones for the same map.
        foreach (var z in Zone(lettore, mappa)) daFare += z.Lunghezza;
        long fatti = 0;

        foreach (var zona in Zone(lettore, mappa))
        {
            long inizio = zona.Inizio;
            long fine = zona.Inizio + zona.Lunghezza;

            while (inizio < fine && trovati.Count < MassimiRitrovamenti)
            {
                annulla.ThrowIfCancellationRequested();

                int quanti = (int)Math.Min(ByteBlocco, fine - inizio);
                var dove = LettureVolume.Blocco(lettore, inizio, quanti, out int letti);
                // An empty read ends only this zone, and the scan moves on to the next one.
                if (dove is null || dove.Length == 0) break;
                inMano = dove;
                doveComincia = inizio;
                // Only the bytes actually read count as cached, so the reader never serves past
                // the end of a short read.
                quantiVeri = Math.Max(0, Math.Min(letti, dove.Length));

                long arrivatoFin = Esamina(dove, inizio, scarta, trovati, annulla);

                // Progress counts whole blocks, overlap included, so it can pass daFare; the
                // percentage is capped at 100.
                fatti += dove.Length;
                avanzamento?.Report(new AvanzamentoScansione
                {
                    Fase = Loc.T("Ricerca a fondo dei file per firma", "Deep scan: searching for files by signature"),
                    Trovati = trovati.Count,
                    ByteLetti = fatti,
                    ByteTotali = daFare,
                    Percentuale = daFare > 0 ? Math.Min(100, fatti * 100.0 / daFare) : -1
                });

                // Avanza di un blocco meno la sovrapposizione, oppure oltre l'ultimo file trovato se arriva più avanti.
                inizio = Math.Max(inizio + Math.Max(1, dove.Length - ByteSovrapposizione), arrivatoFin);
            }
        }

        return trovati;
    }

    // Punti di un blocco in cui vale la pena controllare una firma: in ogni settore, le distanze
    // delle firme del catalogo; in più ogni inizio di JPEG, ovunque si trovi.
    private IEnumerable<int> Candidati(byte[] blocco, long allineamento)
    {
        // Le posizioni di un file nel volume soddisfano (allineamento + posizione) % 512 == 0.
        int partenza = (int)((MinimoByteFile - allineamento) % MinimoByteFile);
        // Candidati yields sector offsets and JPEG markers merged in ascending order, so liberoDa
        // in Esamina only grows. A JPEG marker that coincides with a sector offset is yielded only
        // once.
        int jpeg = ProssimoJpeg(blocco, 0);
        // The loop keeps running past the end of the block while JPEG markers remain, so markers
        // beyond the last sector are still emitted.
        for (int settore = partenza; settore < blocco.Length || jpeg >= 0; settore += ByteSettore)
        {
            int fineSettore = settore + ByteSettore;
            foreach (int giro in _spostamenti)
            {
                int dove = settore + giro;
                // _spostamenti is sorted, so the first offset that falls beyond the block ends the
                // sector.
                if (dove >= blocco.Length) break;
                while (jpeg >= 0 && jpeg < dove) { yield return jpeg; jpeg = ProssimoJpeg(blocco, jpeg + 1); }
                if (jpeg == dove) jpeg = ProssimoJpeg(blocco, jpeg + 1);
                yield return dove;
            }
            while (jpeg >= 0 && jpeg < fineSettore) { yield return jpeg; jpeg = ProssimoJpeg(blocco, jpeg + 1); }
        }
    }

    // I JPEG si cercano anche fuori dall'inizio di un settore: la loro firma comincia con questo marcatore.
    private static int ProssimoJpeg(byte[] blocco, int da)
    {
        if (da >= blocco.Length) return -1;
        int dove = blocco.AsSpan(da).IndexOf(InizioJpeg);
        return dove >= 0 ? da + dove : -1;
    }

    // Prova le firme nei punti candidati del blocco. Restituisce la posizione nel volume fin dove
    // arriva l'ultimo file recuperabile trovato, 0 se nessuno.
    private long Esamina(byte[] blocco, long posizioneBlocco, LettoreByte leggi, List<FileRecuperabile> trovati, CancellationToken annulla)
    {
        // Volume position where the last recoverable file ends. Later hits that start before it
        // lie inside that file and are skipped.
        long liberoDa = 0;
        long allineamento = posizioneBlocco % MinimoByteFile;
        int contati = 0;
        foreach (int dove in Candidati(blocco, allineamento))
        {
            // Cancellation is checked only every 1024 candidates to keep the check cheap.
            if ((++contati & 1023) == 0) annulla.ThrowIfCancellationRequested();

            var firme = _perPrimoByte[blocco[dove]];
            if (firme is null) continue;

            foreach (var firma in firme)
            {
                // Un file comincia a inizio settore, a meno che la firma non ammetta altrimenti.
                if (!firma.AncheFuoriSettore && (allineamento + dove - firma.SpostamentoFirma) % MinimoByteFile != 0) continue;
                if (!CatalogoFirme.Uguale(blocco, dove, firma.Inizio)) continue;

                long inizio = posizioneBlocco + dove - firma.SpostamentoFirma;
                if (inizio < 0 || inizio < liberoDa) continue;

                long massimo = firma.MassimoByte;
                // The size limit is also clipped to the end of the volume, so a file is never
                // measured past the last byte.
                if (_byteUnita > 0) massimo = Math.Min(massimo, _byteUnita - inizio);
                if (massimo < MinimoByteFile) continue;

                EsitoFirma? esito;
                // A signature parser that throws is treated as no match, so one malformed
                // candidate never aborts the scan.
                try { esito = firma.Fine(leggi, inizio, massimo); }
                catch { esito = null; }
                if (esito is null || esito.Lunghezza < MinimoByteFile) continue;

                var file = Componi(firma, esito, inizio, leggi);
                ProvaDelContenuto.Declassa(file, _lettore);

                // Fuori dall'inizio di un settore si tiene solo un file che risulta recuperabile.
                if (inizio % MinimoByteFile != 0 && file.Stato != StatoRecupero.Recuperabile) continue;

                trovati.Add(file);
                _trovato?.Report(file);
                // Only a recoverable file moves liberoDa forward; a damaged hit still lets
                // signatures inside it be found.
                if (file.Stato == StatoRecupero.Recuperabile) liberoDa = inizio + esito.Lunghezza;
                // Once one signature is accepted at a position, no other signature is tried there.
                break;
            }
        }
        return liberoDa;
    }

    private static readonly byte[] InizioJpeg = [0xFF, 0xD8, 0xFF];

    private struct Zona
    {
        public readonly long Inizio, Lunghezza;
        public Zona(long inizio, long lunghezza) { Inizio = inizio; Lunghezza = lunghezza; }
    }

    // Le zone cercabili. Con la mappa del file system sono soltanto gli spazi liberi; senza mappa
    // é tutto il volume.
    private static IEnumerable<Zona> Zone(ILettoreVolume lettore, MappaSpazio mappa)
    {
        if (!mappa.Conosciuta)
        {
            long unita = lettore.Byte > 0 ? lettore.Byte : 0L;
            if (unita > 0) yield return new Zona(0, unita);
            yield break;
        }
        long apertura = -1;
        // Consecutive free clusters are merged into one zone. Example: clusters 5–9 free and 10
        // used gives one zone of 5 × ByteCluster starting at cluster 5.
        for (long cluster = 0; cluster < mappa.QuantiCluster; cluster++)
        {
            bool libero = mappa.Libero(cluster);
            if (libero && apertura < 0) apertura = cluster;
            if (!libero && apertura >= 0)
            {
                yield return new Zona(mappa.PosizioneCluster(apertura), (cluster - apertura) * mappa.ByteCluster);
                apertura = -1;
            }
        }
        if (apertura >= 0)
            yield return new Zona(mappa.PosizioneCluster(apertura), (mappa.QuantiCluster - apertura) * mappa.ByteCluster);
    }

    private string NomeDaNumero(string categoria, string estensione)
    {
        // Numbering is per category and grows across the whole life of this instance: "Foto 1",
        // "Foto 2", and so on.
        _contatori.TryGetValue(categoria, out int n);
        _contatori[categoria] = ++n;
        string etichetta = categoria switch
        {
            "Immagini" => Loc.T("Foto", "Photo"),
            "Documenti" => Loc.T("Documento", "Document"),
            "Video" => Loc.T("Video", "Video"),
            "Audio" => Loc.T("Audio", "Audio"),
            "Archivi" => Loc.T("Archivio", "Archive"),
            _ => Loc.T("File", "File")
        };
        return $"{etichetta} {n}.{estensione}";
    }

    private FileRecuperabile Componi(FirmaFile firma, EsitoFirma esito, long inizio, LettoreByte leggi)
    {
        string estensione = string.IsNullOrEmpty(esito.Estensione) ? firma.Estensione : esito.Estensione;
        // A dummy file name is built so the category can be looked up from the extension alone.
        string nome = NomeDaNumero(TipiFile.Categoria("x." + estensione), estensione);

        var f = new FileRecuperabile
        {
            Nome = nome,
            PercorsoOriginale = "",
            Dimensione = esito.Lunghezza,
            ByteDisponibili = esito.Lunghezza,
            Estensione = estensione,
            Categoria = TipiFile.Categoria(nome),
            Origine = OrigineRitrovamento.Firma,
            Stato = StatoRecupero.Recuperabile
        };
        f.Tratti.Add(new TrattoDati(inizio, esito.Lunghezza));

        var integrita = ControlloIntegrita.Verifica(estensione, esito.Lunghezza,
            (posizione, quanti) => leggi(inizio + posizione, quanti));
        f.Integrita = integrita.Esito;
        if (integrita.Esito == IntegritaFile.Troncato || integrita.Esito == IntegritaFile.Illeggibile)
            f.Stato = StatoRecupero.Danneggiato;

        // Un file che sembra integro si guarda anche nel contenuto: testa, coda e, fino a 64 MB, tutto quanto.
        if (f.Stato == StatoRecupero.Recuperabile && esito.Lunghezza > 0)
        {
            // Head and tail samples are 64 KB each. For files of 64 KB or less, the tail is the
            // same array as the head.
            int n = (int)Math.Min(esito.Lunghezza, 64 * 1024);
            byte[] inizioDati = leggi(inizio, n);
            byte[] fineDati = esito.Lunghezza > 64 * 1024
                ? leggi(inizio + esito.Lunghezza - n, n)
                : inizioDati;
            byte[]? tuttiDati = null;
            if (esito.Lunghezza <= 64L * 1024 * 1024)
            {
                tuttiDati = leggi(inizio, (int)esito.Lunghezza);
                // A short read leaves the full content unavailable, rather than passing a
                // truncated array on.
                if (tuttiDati is not null && tuttiDati.Length != esito.Lunghezza) tuttiDati = null;
            }

            string? verdetto = VerificaPerFirma.PercheNonSiPuoPromettere(
                estensione, esito.Lunghezza, inizioDati, fineDati, tuttiDati,
                (posizione, quanti) => leggi(inizio + posizione, quanti));
            if (verdetto is not null)
            {
                f.Stato = StatoRecupero.Danneggiato;
                f.Integrita = IntegritaFile.Illeggibile;
                f.Nota += " " + verdetto;
            }
        }

        // Un tratto vuoto dentro il file: quella parte non é più sul disco.
        if (f.Stato == StatoRecupero.Recuperabile && CEUnBuco(esito.Lunghezza, inizio, leggi))
        {
            f.Stato = StatoRecupero.Danneggiato;
            f.Nota += " " + Loc.T("Dentro il file c'è un tratto vuoto: quello che c'era è stato cancellato dal disco.",
                                  "There's an empty stretch inside the file: what was there was deleted by the drive.");
        }

        // The notes gathered so far are saved and then appended after the fixed opening, unless
        // they are already contained in it.
        string notaOriginale = (f.Nota ?? "").Trim();
        f.Nota = Loc.T("Trovato per firma: nome, cartella e data originali non sono più disponibili.", "Found by signature: the original name, folder and date are no longer available.");
        if (esito.LunghezzaStimata)
            f.Nota += " " + Loc.T("La dimensione è stimata.", "The size is an estimate.");
        if (!string.IsNullOrEmpty(esito.Nota) && f.Stato != StatoRecupero.Danneggiato) f.Nota += " " + esito.Nota;
        // La nota del controllo d'integrità si omette se quel controllo ha trovato il file integro ma un altro lo ha danneggiato.
        bool nodoSuResiduoCondiviso = f.Stato == StatoRecupero.Danneggiato && integrita.Esito == IntegritaFile.Integro;
        if (!string.IsNullOrEmpty(integrita.Nota) && !nodoSuResiduoCondiviso) f.Nota += " " + integrita.Nota;
        if (notaOriginale.Length > 0 && f.Nota.IndexOf(notaOriginale, StringComparison.Ordinal) < 0) f.Nota += " " + notaOriginale;
        return f;
    }

    // Settori a zero di seguito dentro il file.
    //
    // Si campionano settori a distanze uguali lungo tutto il file: due o più campioni a zero di fila
    // indicano un tratto vuoto, e se quel tratto é abbastanza lungo il file ha un buco.
    private static bool CEUnBuco(long lunghezza, long inizio, LettoreByte leggi)
    {
        if (lunghezza < 8 * 1024) return false;          // i file piccoli non si controllano
        // Example: a 1 MB file is sampled every 8 KB (1 MB / 128), and a hole must span at least
        // 100 KB (one tenth of the file).
        long passo = Math.Max(MinimoByteFile, lunghezza / QuantiAssaggi);
        long bucoMinimo = Math.Max(4 * 1024, lunghezza / 10);

        int corrente = 0, massimo = 0;
        for (long dove = 0; dove + MinimoByteFile <= lunghezza; dove += passo)
        {
            var dati = leggi(inizio + dove, ByteAssaggio);
            if (dati is null || dati.Length == 0) break;
            // Il campione é a zero se lo sono tutti i suoi byte.
            bool azzero = true;
            for (int i = 0; i < dati.Length; i++)
            {
                if (dati[i] != 0) { azzero = false; break; }
            }
            if (azzero) { corrente++; if (corrente > massimo) massimo = corrente; }
            else corrente = 0;
        }
        // Il tratto vuoto si misura dal primo all'ultimo dei campioni a zero consecutivi.
        long spondo = massimo > 1 ? (massimo - 1) * passo : 0;
        return spondo >= bucoMinimo;
    }
}
