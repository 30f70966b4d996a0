using System;
using System.Collections.Generic;

namespace BraleTra.Services.Recupero.Ntfs;

/// <summary>
/// La scansione vera: si legge la tabella dei file ($MFT), si scartano i record in uso,
/// e da ogni record libero si ricava nome, cartella di origine, date e dove
/// stava il contenuto.
/// </summary>
public sealed class ScansioneNtfs
{
    private readonly Dictionary<long, string> _percorsi = new();
    // La sequenza corrente di ogni cartella, letta una volta sola.
    private readonly Dictionary<long, ushort?> _sequenzaDelleCartelle = new();
    // La risposta già data per ogni coppia cartella-sequenza, usata finché RicordaOgniPercorso è attivo.
    private readonly Dictionary<(long Scheda, ushort Sequenza), (string Percorso, bool Attendibile)> _percorsiPerDomanda = new();
    internal int PercorsiRicostruiti { get; private set; }
    private const int PassoAvanzamento = 250;
    private const int ProfonditaMassima = 64;
    private const int ByteMassimiSchedina = 4096;
    // Quante schede si valutano per ogni gruppo.
    internal const int VociPerGruppo = 128;

    internal static int FiliDelContenuto = Math.Clamp(Environment.ProcessorCount, 2, 4);
    internal static bool RicordaOgniPercorso = true;

    public IList<FileRecuperabile> Scansiona(ILettoreVolume lettore, GeometriaNtfs geometria, TabellaMft tabella,
                                              string prefissoPercorso = "",
                                              IProgress<AvanzamentoScansione>? avanzamento = null,
                                              System.Threading.CancellationToken annulla = default,
                                              IProgress<FileRecuperabile>? trovato = null,
                                              FiltroCartella? cartella = null)
    {
        if (lettore == null) throw new ArgumentNullException(nameof(lettore));
        if (geometria == null) throw new ArgumentNullException(nameof(geometria));
        if (tabella == null) throw new ArgumentNullException(nameof(tabella));

        var trovati = new List<FileRecuperabile>();
        // Le schedine del Cestino svuotato trovate lungo il giro: si rimettono insieme alla fine.
        var delCestino = new List<VoceDelCestino>();
        var gruppo = new List<(FileRecuperabile Voce, AttributoNtfs? Dati)>(VociPerGruppo);
        // Dove sta libero e dove è occupato, letto UNA VOLTA per tutta la scansione.
        MappaClusterNtfs? mappa = MappaClusterNtfs.Leggi(lettore, geometria, tabella);
        long osservato = tabella.QuantiRecord;
        for (long numero = 0; numero < osservato; numero++)
        {
            annulla.ThrowIfCancellationRequested();
            if (avanzamento != null && numero % PassoAvanzamento == 0)
                avanzamento.Report(new AvanzamentoScansione
                {
                    Fase = BraleTra.Helpers.Loc.T("Lettura dell’elenco dei file del disco.", "Reading the disk's list of files."),
                    Trovati = trovati.Count,
                    Percentuale = osservato > 0 ? numero * 100.0 / osservato : -1,
                });

            // Records known to be in use are skipped before being read at all.
            if (tabella.InUsoDiSicuro(numero)) continue;
            var record = tabella.Record(numero);
            // Directories are skipped as results, but they are still read later to rebuild the
            // paths.
            if (record == null || record.InUso || record.Cartella) continue; // record in uso, e quelli delle cartelle

            var voce = DaRecord(record, geometria, tabella, prefissoPercorso, cartella, out var dati);
            if (voce == null) continue;

            gruppo.Add((voce, dati));
            // Entries are held back and judged in groups so the content checks can run in
            // parallel.
            if (gruppo.Count >= VociPerGruppo)
                ControllaIlGruppo(gruppo, geometria, mappa, lettore, annulla, trovati, delCestino, trovato);
        }

        // This flush handles the last group, which is smaller than VociPerGruppo; an empty group
        // returns at once.
        ControllaIlGruppo(gruppo, geometria, mappa, lettore, annulla, trovati, delCestino, trovato); // quelli che restano in fondo
        // Le schedine del Cestino svuotato: nome e cartella veri si rileggono dalla schedina $I.
        foreach (var r in RimettiInsiemeIlCestino(delCestino, lettore, prefissoPercorso, cartella))
        {
            trovati.Add(r);
            trovato?.Report(r);
        }

        avanzamento?.Report(new AvanzamentoScansione
        { Fase = BraleTra.Helpers.Loc.T("Analisi della tabella dei file (NTFS)", "Scanning the file table (NTFS)"), Trovati = trovati.Count, Percentuale = 100 });
        return trovati;
    }

    /// <summary>
    /// Un nome lasciato in <c>$Recycle.Bin</c>: <c>$R</c> per il contenuto, <c>$I</c> per la schedina
    /// che Windows scrive con il vero nome e il vero posto del file.
    /// </summary>
    internal static bool DalCestinoSvuotato(string nome)
    {
        if (string.IsNullOrEmpty(nome) || nome.Length < 3 || nome[0] != '$') return false;
        return nome[1] == 'R' || nome[1] == 'r' || nome[1] == 'I' || nome[1] == 'i';
    }

    private static bool EIlContenuto(string nome) => nome.Length > 1 && (nome[1] == 'R' || nome[1] == 'r');

    private static string Sigla(string nome)
        => nome.Length > 2 ? nome.Substring(2) : "";

    /// <summary>
    /// Ogni file del Cestino lascia due schede: il contenuto (<c>$R</c>) e la schedina (<c>$I</c>) con la stessa sigla.
    /// Si abbinano per cartella e sigla, e al contenuto si rimette il nome letto dalla schedina.
    /// </summary>
    private static List<FileRecuperabile> RimettiInsiemeIlCestino(List<VoceDelCestino> voci,
        ILettoreVolume? lettore, string prefissoPercorso, FiltroCartella? cartella)
    {
        var elenco = new List<FileRecuperabile>();
        if (voci.Count == 0) return elenco;
        var vere = new Dictionary<string, FileRecuperabile>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in voci)
            if (!EIlContenuto(v.Voce.Nome))
            {
                string chiave = v.Voce.PercorsoOriginale + "|" + Sigla(v.Voce.Nome);
                if (!vere.ContainsKey(chiave)) vere[chiave] = v.Voce;
            }
        foreach (var v in voci)
        {
            if (!EIlContenuto(v.Voce.Nome)) continue;
            var r = v.Voce;
            string chiave = r.PercorsoOriginale + "|" + Sigla(r.Nome);
            // The "service" category is captured before renaming, so the state it lowered to
            // Sconosciuto can be reset below if the real name moves the file out of it.
            bool soloLeSchede = r.Stato == StatoRecupero.Sconosciuto && !r.ContenutoNonInterpretabile
                                && CategorieRisultati.DiServizio(r);
            string vero = vere.TryGetValue(chiave, out var doppione) ? PercorsoDallaSchedina(doppione, lettore) : "";
            if (vero.Length > 0)
            {
                RimettiIlNome(r, vero, prefissoPercorso);
            }
            else
            {
                // Senza la schedina il file c'è, ma senza il suo nome originale.
                r.NomePerso = true;
                r.Nota = Aggiungi(r.Nota, BraleTra.Helpers.Loc.T("File svuotato dal Cestino: il contenuto c'è, il nome originale no. Si riconosce dall'anteprima o aprendolo dopo il recupero.", "File emptied from the Recycle Bin: the content is there, the original name isn't. It can be recognized from the preview or by opening it after recovery."));
            }
            if (soloLeSchede && !CategorieRisultati.DiServizio(r))
            {
                r.Stato = StatoRecupero.Recuperabile;
                ProvaDelContenuto.Declassa(r, lettore);
            }
            if (cartella == null || cartella.Dentro(r.PercorsoOriginale)) elenco.Add(r);
        }
        return elenco;
    }

    /// <summary>
    /// Il percorso originale scritto nella schedina del Cestino, se si legge.
    /// Nessuna indovinata: o il percorso è assoluto e pulito, e si usa così com'è, o non si usa.
    /// </summary>
    private static string PercorsoDallaSchedina(FileRecuperabile schedina, ILettoreVolume? lettore)
    {
        try
        {
            var dati = ContenutoDi(schedina, lettore, ByteMassimiSchedina);
            if (dati == null || dati.Length < 24) return "";
            var s = ServizioCestino.LeggiSchedaDaByte(dati);
            if (s == null) return "";
            string p = (s.PercorsoOriginale ?? "").Trim();
            // Si crede solo a un percorso assoluto vero: da una lettera di disco, e con almeno una cartella dentro.
            if (p.Length < 4 || p[1] != ':') return "";
            if (p.IndexOf('\\') < 0) return "";
            foreach (char c in p) if (c < ' ') return "";
            return p;
        }
        catch { return ""; }
    }

    private static void RimettiIlNome(FileRecuperabile voce, string percorsoVero, string prefissoPercorso)
    {
        string nome = "";
        string cartella = "";
        try
        {
            nome = System.IO.Path.GetFileName(percorsoVero) ?? "";
            cartella = System.IO.Path.GetDirectoryName(percorsoVero) ?? "";
        }
        catch { }
        if (nome.Length == 0) return;

        voce.Nome = nome;
        voce.Estensione = TipiFile.Estensione(nome);
        voce.Categoria = TipiFile.Categoria(nome);
        if (cartella.Length > 0)
            voce.PercorsoOriginale = prefissoPercorso.Length > 0 ? cartella : SenzaLaLetteraDelDisco(cartella);
        voce.Nota = Aggiungi(voce.Nota, BraleTra.Helpers.Loc.T("Era stato spostato nel Cestino e poi svuotato: nome e cartella sono stati riletti dalla scheda che Windows aveva scritto.", "It had been sent to the Recycle Bin and then emptied: name and folder were read back from the record Windows had written."));
    }

    private static string SenzaLaLetteraDelDisco(string percorso)
        => percorso.Length >= 2 && percorso[1] == ':' ? percorso.Substring(2) : percorso;

    private static byte[]? ContenutoDi(FileRecuperabile voce, ILettoreVolume? lettore, int massimo)
    {
        if (voce.ContenutoResidente != null) return voce.ContenutoResidente;
        if (lettore == null || voce.Tratti.Count == 0) return null;
        using var ms = new System.IO.MemoryStream();
        foreach (var t in voce.Tratti)
        {
            // Reading stops at the first missing run, so only a contiguous prefix of the content
            // is returned.
            if (ms.Length >= massimo || t.Mancante) break;
            long rimaste = System.Math.Min(t.Lunghezza, massimo - ms.Length);
            long posizione = t.Posizione;
            while (rimaste > 0)
            {
                int daLeggere = (int)System.Math.Min(rimaste, 64 * 1024);
                var blocco = new byte[daLeggere];
                int r = lettore.Leggi(posizione, blocco, 0, daLeggere);
                if (r <= 0) break;
                ms.Write(blocco, 0, r);
                posizione += r;
                rimaste -= r;
            }
        }
        return ms.ToArray();
    }

    // ------------------------------------------------------------------ da scheda a voce

    private FileRecuperabile? DaRecord(RecordMft record, GeometriaNtfs g, TabellaMft tabella,
                                        string prefissoPercorso, FiltroCartella? cartella, out AttributoNtfs? dati)
    {
        dati = null;
        var nome = record.NomeMigliore();
        if (nome == null || nome.Nome.Length == 0) return null;
        // Records 0 to 15 are reserved for the file system's own metadata.
        if (record.Numero < 16) return null; // i file di sistema, non i documenti dell'utente
        // A name starting with '$' is skipped unless it is a $R or $I Recycle Bin name.
        if (nome.Nome.Length > 1 && nome.Nome[0] == '$' && !DalCestinoSvuotato(nome.Nome)) return null;

        record.Date(out _, out var modifica, out var cambioScheda);
        string percorso = Percorso(tabella, nome.RecordPadre, nome.SequenzaPadre, out bool percorsoAttendibile);
        // The folder filter is applied before the content is judged, to spare the cluster work;
        // Recycle Bin names are checked later, on the real path read back from their $I record.
        if (cartella != null && !DalCestinoSvuotato(nome.Nome) && !cartella.Dentro(prefissoPercorso + percorso)) return null; // solo i file di questa cartella

        var voce = new FileRecuperabile
        {
            Nome = nome.Nome,
            RecordFile = record.Numero,
            PercorsoOriginale = prefissoPercorso + percorso,
            DataModifica = modifica,
            DataEliminazione = cambioScheda, // l'ultimo cambio della scheda, che per un file cancellato è la cancellazione
            Estensione = TipiFile.Estensione(nome.Nome),
            Categoria = TipiFile.Categoria(nome.Nome),
            Origine = OrigineRitrovamento.VoceCancellata,
        };
        if (!percorsoAttendibile)
            voce.Nota = BraleTra.Helpers.Loc.T("La cartella da cui veniva è stata nel frattempo usata per altro: quella indicata qui potrebbe non essere quella giusta.", "The folder it came from has since been used for something else: the one shown here may not be the right one.");
        dati = record.Attributo(0x80);
        return voce;
    }

    private static void ControllaIlGruppo(List<(FileRecuperabile Voce, AttributoNtfs? Dati)> gruppo,
        GeometriaNtfs g, MappaClusterNtfs? mappa, ILettoreVolume lettore, System.Threading.CancellationToken annulla,
        List<FileRecuperabile> trovati, List<VoceDelCestino> daRimettereInsieme, IProgress<FileRecuperabile>? trovato)
    {
        if (gruppo.Count == 0) return;
        // A value of zero or less is treated as one thread.
        int thread = System.Math.Max(1, FiliDelContenuto);
        if (thread == 1 || gruppo.Count == 1)
        {
            // Un singolo filo non lancia neanche l'insieme di thread: si chiama diretto.
            foreach (var (voce, dati) in gruppo) { annulla.ThrowIfCancellationRequested(); ValutaContenuto(voce, dati, g, mappa, lettore); }
        }
        else
        {
            try
            {
                System.Threading.Tasks.Parallel.For(0, gruppo.Count,
                    new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = thread, CancellationToken = annulla },
                    i => ValutaContenuto(gruppo[i].Voce, gruppo[i].Dati, g, mappa, lettore));
            }
            catch (System.AggregateException e) when (e.InnerException is OperationCanceledException)
            { throw new OperationCanceledException(annulla); }
        }

        // Results are reported after the whole group, in record order, whatever order the threads
        // finished in.
        foreach (var (voce, _) in gruppo)
            if (DalCestinoSvuotato(voce.Nome)) daRimettereInsieme.Add(new VoceDelCestino { Voce = voce });
            else { trovati.Add(voce); if (trovato != null) trovato.Report(voce); } // subito, col contenuto già sistemato
        gruppo.Clear();
    }

    private static void ValutaContenuto(FileRecuperabile voce, AttributoNtfs? dati,
                                        GeometriaNtfs g, MappaClusterNtfs? mappa, ILettoreVolume lettore)
    {
        if (dati == null)
        {
            voce.Dimensione = 0;
            voce.ByteDisponibili = 0;
            voce.Stato = StatoRecupero.Recuperabile; // file vuoto: nessun dato da salvare
            return;
        }
        if (dati.Cifrato)
        {
            voce.Dimensione = dati.DimensioneReale;
            voce.ByteDisponibili = 0;
            voce.Stato = StatoRecupero.Sconosciuto;
            voce.ContenutoNonInterpretabile = true;
            voce.Nota = Aggiungi(voce.Nota, BraleTra.Helpers.Loc.T("File protetto: il contenuto è cifrato, e senza la chiave di chi l'aveva protetto non si può leggere.", "Protected file: the content is encrypted, and without the key of whoever protected it, it can't be read."));
            return;
        }
        if (dati.Compresso)
        {
            // Il contenuto non viene decompresso: non si propone come "recuperabile" un file
            // che nella copia risulterebbe illeggibile.
            voce.Dimensione = dati.DimensioneReale;
            voce.ByteDisponibili = 0;
            voce.Stato = StatoRecupero.Sconosciuto;
            voce.ContenutoNonInterpretabile = true;
            voce.Nota = Aggiungi(voce.Nota, BraleTra.Helpers.Loc.T("File compresso da NTFS: in questa versione il contenuto non viene decompresso.", "File compressed by NTFS: this version doesn't decompress the content."));
            return;
        }
        if (!dati.NonResidente)
        {
            // Già nella scheda: non si cerca nemmeno nessun cluster.
            byte[] valore = dati.ValoreResidente ?? new byte[0];
            voce.Dimensione = valore.Length;
            voce.ByteDisponibili = valore.Length;
            voce.ContenutoResidente = valore;
            voce.Stato = StatoRecupero.Recuperabile;
            // Residente content has no cluster runs to read; the type is worked out from the
            // resident bytes.
            TipoDalContenuto.Applica(voce, null);
            voce.Nota = Aggiungi(voce.Nota, BraleTra.Helpers.Loc.T("File piccolo: il contenuto era conservato per intero insieme al nome, e torna indietro completo.", "Small file: its content was stored together with its name, and comes back complete."));
            return;
        }

        voce.Dimensione = dati.DimensioneReale;

        if (dati.Tratti.Count == 0)
        {
            voce.ByteDisponibili = 0;
            voce.Stato = StatoRecupero.Sovrascritto;
            voce.Nota = Aggiungi(voce.Nota, BraleTra.Helpers.Loc.T("La posizione del contenuto di questo file non è più registrata sul disco.", "The location of the content is no longer stored in the file system."));
            return;
        }

        if (mappa == null)
        {
            // Senza la mappa del disco non si può dire quali clusters sono liberi: si prendono tutti i tratti
            // e lo stato resta sconosciuto.
            long rimasti0 = voce.Dimensione;
            foreach (var t0 in dati.Tratti)
            {
                // Runs are cut at the declared size, since the last cluster is usually only partly
                // used.
                if (rimasti0 <= 0) break;
                long lunghezza0 = System.Math.Min(t0.Quanti * g.ByteCluster, rimasti0);
                voce.Tratti.Add(t0.Sparso ? TrattoDati.Buco(lunghezza0)
                                          : new TrattoDati(g.PosizioneCluster(t0.PrimoCluster), lunghezza0));
                rimasti0 -= lunghezza0;
            }
            voce.ByteDisponibili = voce.Dimensione;
            voce.Stato = StatoRecupero.Sconosciuto;
            voce.Nota = Aggiungi(voce.Nota, BraleTra.Helpers.Loc.T("Mappa dello spazio occupato non disponibile: lo stato del contenuto non è verificabile.", "Allocation map not available: the state of the content can't be verified."));
            return;
        }

        // Ogni tratto viene spezzato in zone libere e zone già riusate: le zone libere si leggono dal disco,
        // quelle riusate diventano buchi.
        long ancoraDaPrendere = voce.Dimensione;
        long presenti = 0, perduti = 0;

        foreach (var tratto in dati.Tratti)
        {
            if (ancoraDaPrendere <= 0) break;

            if (tratto.Sparso)
            {
                // Buchi del file: nel contenuto vero ci sono zeri, e non ha senso leggerli dal volume.
                long lunghezza = System.Math.Min(tratto.Quanti * g.ByteCluster, ancoraDaPrendere);
                voce.Tratti.Add(TrattoDati.Buco(lunghezza));
                ancoraDaPrendere -= lunghezza;
                continue;
            }

            long cluster = tratto.PrimoCluster;
            long rimasti = tratto.Quanti;
            while (rimasti > 0 && ancoraDaPrendere > 0)
            {
                bool libero = !mappa.Occupato(cluster);
                // Quanti clusters (al massimo) restano in questa fila di stessa condizione.
                long massimo = System.Math.Min(rimasti, (ancoraDaPrendere + g.ByteCluster - 1) / g.ByteCluster);
                long lunghi = 1;
                while (lunghi < massimo && mappa.Occupato(cluster + lunghi) == !libero) lunghi++;

                // Only the final piece is shorter than whole clusters, so presenti+perduti never
                // exceeds the size.
                long lunghezza = System.Math.Min(lunghi * g.ByteCluster, ancoraDaPrendere);
                if (libero)
                {
                    voce.Tratti.Add(new TrattoDati(g.PosizioneCluster(cluster), lunghezza));
                    presenti += lunghezza;
                }
                else
                {
                    voce.Tratti.Add(TrattoDati.Buco(lunghezza));
                    perduti += lunghezza;
                }
                cluster += lunghi;
                rimasti -= lunghi;
                ancoraDaPrendere -= lunghezza;
            }
        }

        voce.ByteDisponibili = presenti;
        // Must be checked before perduti == 0, otherwise a file cut short by its runs would be
        // called fully recoverable.
        if (PiuCortaDelFile(presenti, perduti, ancoraDaPrendere))
        {
            // I tratti registrati coprono meno della dimensione dichiarata: si propone quanto c'è davvero.
            voce.Stato = StatoRecupero.Parziale;
            voce.Nota = Aggiungi(voce.Nota, BraleTra.Helpers.Loc.T("Di questo file si sa dove sta solo una parte: se ne possono recuperare {0} su {1}.", "Only part of this file's location is known: {0} of {1} can be recovered.", RegoleDiSicurezza.Misura(presenti), RegoleDiSicurezza.Misura(voce.Dimensione)));
        }
        else if (perduti == 0) voce.Stato = StatoRecupero.Recuperabile;
        else if (presenti == 0)
        {
            voce.Stato = StatoRecupero.Sovrascritto;
            // With nothing left, the runs are dropped so no hole-only file is written.
            voce.Tratti.Clear();
            voce.Nota = Aggiungi(voce.Nota, BraleTra.Helpers.Loc.T("Lo spazio di questo file è già stato occupato da altri dati.", "The space occupied by the file has been reassigned to other data."));
        }
        else
        {
            voce.Stato = StatoRecupero.Parziale;
            voce.Nota = Aggiungi(voce.Nota, BraleTra.Helpers.Loc.T("Parte dello spazio del file è stata riassegnata ad altri dati: ne restano {0} su {1}.", "Part of the file space has been reassigned to other data: {0} of {1} are left.", RegoleDiSicurezza.Misura(presenti), RegoleDiSicurezza.Misura(voce.Dimensione)));
        }
        // Infine si verifica il contenuto stesso.
        ProvaDelContenuto.Declassa(voce, lettore);
    }

    /// <summary>
    /// Vero se tutto quel che si è potuto prendere è libero, ma i tratti finiscono prima della
    /// dimensione dichiarata del file.
    /// </summary>
    internal static bool PiuCortaDelFile(long presenti, long perduti, long ancoraDaPrendere)
        => presenti > 0 && perduti == 0 && ancoraDaPrendere > 0;

    // ------------------------------------------------------------------ percorso originale

    /// <summary>
    /// Il file non ricorda la propria cartella come testo: la ricompone risalendo le sue schede.
    /// E se la cartella non c'è più o è stata riusata, si capisce da solo: la sua scheda non ci torna più
    /// (ha già un'altra sequenza) oppure è diventata un'altra.
    /// </summary>
    private string Percorso(TabellaMft tabella, long recordPadre, ushort sequenzaAttesa, out bool attendibile)
    {
        attendibile = true;
        if (recordPadre == 5) return "\\"; // la radice del volume
        if (recordPadre <= 0) { attendibile = false; return "\\"; }
        // The cache is keyed on the pair, because the same folder with a different expected
        // sequence gets a different reliability.
        if (RicordaOgniPercorso && _percorsiPerDomanda.TryGetValue((recordPadre, sequenzaAttesa), out var memoria))
            { attendibile = memoria.Attendibile; return memoria.Percorso; }

        // Se la cartella ha ora un'altra sequenza, è stata riusata: il percorso non è attendibile.
        var attesa = SequenzaDellaCartella(tabella, recordPadre);
        // A null current sequence (unreadable folder) also counts as a mismatch.
        if (attesa != sequenzaAttesa) attendibile = false;
        if (_percorsi.TryGetValue(recordPadre, out var gia))
        {
            _percorsiPerDomanda[(recordPadre, sequenzaAttesa)] = (gia, attendibile);
            return gia;
        }

        PercorsiRicostruiti++;
        var nomi = new List<string>();
        long oggi = recordPadre;
        ushort sequenzaOggi = sequenzaAttesa;
        // Una fila di cartelle non può contenere due volte la stessa cartella: se una ripete quella già vista,
        // la catena è rotta.
        var giaVisti = new HashSet<long>();

        // The 64-level depth cap and the visited set both stop parent loops in a corrupt table.
        for (int giro = 0; giro < ProfonditaMassima; giro++)
        {
            if (oggi == 5) break;
            if (!giaVisti.Add(oggi)) { attendibile = false; break; }
            var padre = tabella.Record(oggi);
            if (padre == null) { attendibile = false; break; } // la cartella non si legge più
            // A mismatch still collects the name and keeps climbing; only the reliability flag
            // changes.
            if (padre.Sequenza != sequenzaOggi) attendibile = false; // riusata da qualcos'altro

            var nome = padre.NomeMigliore();
            if (nome == null || nome.Nome.Length == 0) { attendibile = false; break; }
            nomi.Insert(0, nome.Nome);

            sequenzaOggi = nome.SequenzaPadre;
            oggi = nome.RecordPadre;
        }

        string percorso = nomi.Count == 0 ? "\\" : "\\" + string.Join("\\", nomi);
        // Si ricorda per la cartella SOLO quando la catena è attendibile: un percorso a metà
        // non va prestato agli altri file della stessa cartella.
        if (attendibile) _percorsi[recordPadre] = percorso;
        // La risposta per questa coppia cartella-sequenza si ricorda comunque.
        _percorsiPerDomanda[(recordPadre, sequenzaAttesa)] = (percorso, attendibile);
        return percorso;
    }

    private ushort? SequenzaDellaCartella(TabellaMft tabella, long record)
    {
        if (_sequenzaDelleCartelle.TryGetValue(record, out var gia)) return gia;
        var trovata = tabella.Record(record)?.Sequenza;
        _sequenzaDelleCartelle[record] = trovata;
        return trovata;
    }

    /// <summary>Una scheda del Cestino svuotato, messa da parte fino alla fine della scansione.</summary>
    private sealed class VoceDelCestino
    {
        public FileRecuperabile Voce = null!;
    }

    private static string Aggiungi(string? testo, string nota) => string.IsNullOrEmpty(testo) ? nota : testo + " " + nota;
}
