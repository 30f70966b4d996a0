using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace BraleTra.Services.Indice;

/// <summary>
/// L'indice di un volume dentro al programma: la <see cref="IndiceDelDisco.Tabella"/> della scansione, tenuta come stava, e le strutture per cercare in fretta
/// <para>
/// Non si cerca per cartella ma per percorso: dalla radice del disco scende fino alla cartella che interessa, e da lì sommando si avanza solo nelle cartelle sotto
/// </para>
/// </summary>
internal sealed class IndiceDelVolume
{
  /// <summary>Il codice che chiede a Windows dov'è arrivato il giornale</summary>
  private const uint FsctlQueryUsnJournal = 590068;

  /// <summary>Il codice che legge il giornale</summary>
  private const uint FsctlReadUsnJournal = 590011;

  /// <summary>Il codice che dà la scheda di un numero di catalogo</summary>
  private const uint FsctlGetNtfsFileRecord = 589928;

  /// <summary>Numero di catalogo della cartella più alta del disco</summary>
  private const int RecordRadice = 5;

  /// <summary>Dove comincia dentro alla scansione il catalogo vero: sotto ci sono i file di sistema, fuori misura</summary>
  private const int PrimoRecordUtente = 24;

  /// <summary>Quanto si torna indietro al massimo nel giornale dopo la lettura intera</summary>
  private const long GiornaleAllIndietro = 16 * 1024 * 1024;

  /// <summary>Di quanti secondi prima della lettura si guardano le variazioni del giornale: il catalogo può restare indietro rispetto al giornale</summary>
  internal const int SecondiDiRitardoDiWindows = 60;

  /// <summary>La lettera del disco, come viene presentata</summary>
  public string Lettera { get; }

  /// <summary>La scansione, com'è uscita dalla lettura del catalogo</summary>
  public IndiceDelDisco.Tabella T { get; private set; }

  /// <summary>Il numero di serie del volume guardato al momento della lettura</summary>
  public long NumeroDiSerie { get; private set; }

  /// <summary>L'identificativo del giornale delle variazioni guardato allora</summary>
  public ulong Giornale { get; private set; }

  /// <summary>Il numero di variazione fino al quale la scansione si è aggiornata</summary>
  public long Usn { get; private set; }

  /// <summary>Quando la scansione è stata letta per intero</summary>
  public DateTime LettoPerInteroUtc { get; private set; }

  /// <summary>L'ultima volta che si è guardato se c'era da aggiornare il disco</summary>
  public DateTime AggiornatoUtc { get; internal set; }

  /// <summary>Se le misurazioni sono cambiate dall'ultimo salvataggio su disco</summary>
  public bool DaSalvare { get; internal set; }

  /// <summary>Dall'ultima compattazione i posti che nella tabella non sono più neanche gli archi: i file spariti, lasciati stare per non spostare gli indici</summary>
  public int ArchiTolti { get; private set; }

  /// <summary>Di quanti record non si sono riletti nell'ultimo giro: se non sono pochi l'aggiornamento non vale</summary>
  internal int RiletturaNonRiuscite { get; private set; }

  private IndiceDelDisco.Struttura _struttura;
  private long _byteCluster;

  private const uint Firma = 0x5849_4654; // TFIX
  private const int Versione = 3;

  /// <summary>
  /// The grouped child structure is built on demand and dropped (set to null) whenever links
  /// change, so it is rebuilt from T when next needed.
  /// </summary>
  private IndiceDelDisco.Struttura St => _struttura ??= IndiceDelDisco.Struttura_(T);

  /// <summary>Tiene una scansione vista così com'è, con la lettera che deve avere</summary>
  internal IndiceDelVolume(string lettera, IndiceDelDisco.Tabella t)
  {
    Lettera = lettera;
    T = t;
  }

  /// <summary>I record vivi del disco</summary>
  public int Voci => T.Figlio.Count - ArchiTolti;

  /// <summary>Quanto sta il disco dentro: si guarda prima di ridare una parte a un programma che se la vuole tenere</summary>
  public long ByteInMemoria =>
    T.Record * 33L + T.Figlio.Count * (4L + 4 + 4 + 1) + T.Nomi.Length * 2L +
    (_struttura is null ? 0 : T.Record * 4L * 2 + T.Figlio.Count * 4L);

  /// <summary>Legge il disco di un volume da capo, com'è esposto al momento per intero, e poi resta a dove finisce il giornale delle variazioni</summary>
  public static IndiceDelVolume? LeggiTutto(string lettera, CancellationToken ct, Action<long, long> passo = null)
  {
    using SafeFileHandle volume = IndiceDelDisco.ApriIlVolume(lettera);
    if (volume.IsInvalid) return null;
    IndiceDelDisco.DatiDelVolume? dati = IndiceDelDisco.Interroga(volume);
    if (dati is null) return null;
    bool giornalePresente = InterrogaIlGiornale(volume, out ulong giornale, out long primoUsn, out long usn);
    // l'ora prima di leggere il catalogo: da qui parte l'aggiornamento
    DateTime ora = DateTime.UtcNow;
    IndiceDelDisco.Tabella tutto = IndiceDelDisco.Leggi(volume, ct, tuttiINomi: true, passo);
    if (tutto is null) return null;
    var d = new IndiceDelVolume(lettera, tutto)
    {
      NumeroDiSerie = dati.Value.NumeroDiSerie,
      Giornale = giornalePresente ? giornale : 0,
      Usn = usn,
      LettoPerInteroUtc = ora,
      AggiornatoUtc = DateTime.UtcNow,
      DaSalvare = true,
    };
    if (giornalePresente)
    {
      // il giornale si riprende da un tratto prima della lettura, arrotondato al confine di 4 KiB, mai prima del primo USN ancora valido:
      // meglio guardare un po' troppo che restare un cambiamento fuori
      long daUsn = Math.Max(primoUsn, (usn - GiornaleAllIndietro) & ~4095L);
      // Changes older than sixty seconds before the read are skipped, because the catalog read
      // already includes them; the overlap only covers what the catalog may not yet show.
      if (!d.Aggiorna(volume, ct, daUsn, ora.AddSeconds(-SecondiDiRitardoDiWindows)))
      {
        if (d.RiletturaNonRiuscite > 0)
        {
          // record cambiati non riletti: l'indice non è affidabile
          Log.Warn("indice", $"indice del disco {lettera}: non affidabile dopo la rilettura degli ultimi istanti, si misura col metodo di sempre");
          return null;
        }
        // si riprende dall'USN che il giornale aveva all'inizio della lettura
        Log.Info("indice", $"indice del disco {lettera}: l'ultimo tratto del giornale non si e' letto all'indietro, si riprende da dove era all'inizio della lettura");
        // The second attempt starts exactly from the USN recorded before the catalog read, with no
        // time filter.
        if (!d.Aggiorna(volume, ct, usn, null))
          d.Giornale = 0; // l'indice non si aggiorna più dal giornale
      }
    }
    return d;
  }

  /// <summary>Aggiorna l'indice dalle variazioni del giornale, da <see cref="Usn"/> in poi</summary>
  public bool Aggiorna(SafeFileHandle volume, CancellationToken ct) => Aggiorna(volume, ct, Usn, null);

  /// <summary>Aggiorna l'indice dal giornale a partire da <paramref name="daUsn"/>, tenendo solo le variazioni da <paramref name="soloDopoUtc"/> in poi se è dato</summary>
  private bool Aggiorna(SafeFileHandle volume, CancellationToken ct, long daUsn, DateTime? soloDopoUtc)
  {
    if (Giornale == 0)
      return false;
    // A different journal id means the journal was recreated, and daUsn below primoUsn means the
    // needed entries have been dropped; either way the index cannot catch up.
    if (!InterrogaIlGiornale(volume, out ulong giornale, out long primoUsn, out _) || giornale != Giornale || daUsn < primoUsn)
      return false; // giornale ricominciato o sfoltito oltre il punto di partenza: si ricomincia da capo
    var cambiati = new HashSet<int>();
    long prossimoDaUsn = daUsn;
    if (!LeggiIlGiornale(volume, giornale, ref prossimoDaUsn, soloDopoUtc?.ToFileTimeUtc() ?? long.MinValue, cambiati, ct))
      return false;
    if (cambiati.Count > 0 && !Rileggi(volume, cambiati, ct))
      return false;
    // Usn only moves forward, so a replay from an earlier point, as in LeggiTutto, never makes it
    // go back.
    Usn = Math.Max(Usn, prossimoDaUsn);
    AggiornatoUtc = DateTime.UtcNow;
    return true;
  }

  /// <summary>Legge il giornale delle variazioni da <paramref name="prossimo"/>, e aggiorna questo numero di variazione con dove si è arrivati</summary>
  private bool LeggiIlGiornale(SafeFileHandle volume, ulong giornale, ref long prossimo, long soloDopo, HashSet<int> cambiati, CancellationToken ct)
  {
    byte[] dati = new byte[40];
    byte[] risposta = new byte[256 * 1024];
    do
    {
      ct.ThrowIfCancellationRequested();
      BinaryPrimitives.WriteInt64LittleEndian(dati.AsSpan(0), prossimo);
      BinaryPrimitives.WriteUInt32LittleEndian(dati.AsSpan(8), uint.MaxValue); // ogni tipo di variazione
      BinaryPrimitives.WriteUInt64LittleEndian(dati.AsSpan(32), giornale);
      if (!DeviceIoControl(volume, FsctlReadUsnJournal, dati, dati.Length, risposta, risposta.Length, out int lette, IntPtr.Zero))
        return false; // il giornale è stato sfoltito oltre dov'è arrivato: non si può più fidare a tornarci
      if (lette < 8) return false;
      long daQuale = BinaryPrimitives.ReadInt64LittleEndian(risposta);
      int dove = 8;
      // le voci una dopo l'altra, ognuna con la sua lunghezza in testa
      while (dove + 60 <= lette)
      {
        int quanto = BinaryPrimitives.ReadInt32LittleEndian(risposta.AsSpan(dove));
        // A length under 60 or running past the bytes read means the buffer ends mid-record; the
        // loop stops, and the next call starts from daQuale.
        if (quanto < 60 || dove + quanto > lette)
          break;
        if (BinaryPrimitives.ReadUInt16LittleEndian(risposta.AsSpan(dove + 4)) != 2)
          return false; // versione che non ha questa struttura: si ricomincia dal catalogo intero
        // solo le variazioni da soloDopo in poi
        if (BinaryPrimitives.ReadInt64LittleEndian(risposta.AsSpan(dove + 32)) >= soloDopo)
        {
          // The file reference sits at offset 8 of each record; only its low 48 bits identify the
          // catalog slot, so 0x0003_0000_0000_1234 becomes record 0x1234.
          long riferimento = BinaryPrimitives.ReadInt64LittleEndian(risposta.AsSpan(dove + 8)) & 0xFFFF_FFFF_FFFF;
          if (riferimento < int.MaxValue) // un catalogo vero ha al massimo qualche milione di record; il resto si salta
            cambiati.Add((int)riferimento);
        }
        dove += quanto;
      }
      // The journal returns its next USN in the first eight bytes; if that does not move forward,
      // or nothing beyond it arrived, the end has been reached, and prossimo never goes backwards.
      if (lette <= 8 || daQuale <= prossimo)
      {
        prossimo = Math.Max(prossimo, daQuale);
        return true; // vuoto o fermo: si è arrivati alla fine
      }
      prossimo = daQuale;
    }
    while (cambiati.Count <= Math.Max(50_000, T.Record / 5));
    // troppe variazioni da rileggere una a una: meglio rileggere il catalogo intero
    return false;
  }

  /// <summary>Rilegge i record scritti di nuovo e le estensioni degli attributi fuori scheda dei record già letti</summary>
  private bool Rileggi(SafeFileHandle volume, HashSet<int> cambiati, CancellationToken ct)
  {
    int maxAeliminati = 0;
    foreach (int r in cambiati)
      if (r > maxAeliminati)
        maxAeliminati = r;
    // Changed records beyond the table mean the catalog has grown; the table is enlarged to the
    // volume's current count, but only if that stays under twice the old size plus 100,000.
    if (maxAeliminati >= T.Record)
    {
      IndiceDelDisco.DatiDelVolume? dati = IndiceDelDisco.Interroga(volume);
      if (dati is not { RecordNellaTabella: < int.MaxValue } || dati.Value.RecordNellaTabella > T.Record * 2L + 100_000)
        return false; // il volume non si interroga o il catalogo è cresciuto troppo
      T.Allarga((int)dati.Value.RecordNellaTabella);
      if (maxAeliminati >= T.Record)
        return false;
    }
    var buffer = new byte[12 + T.ByteRecord + 64];
    var estensioniEBase = new List<int>();
    var rilette = new HashSet<int>();
    int nonLetti = RiletturaNonRiuscite;
    // un record che è un'estensione ridà il suo record di base, che si rilegge al giro dopo
    for (int giro = 0; cambiati.Count > 0 && giro < 4; giro++)
    {
      // gli archi verso i record cambiati si tolgono
      List<int> figli = T.Figlio;
      // Links pointing to changed records are marked -1 instead of being removed, so the link
      // indices used by St stay valid; each one counts toward ArchiTolti.
      for (int i = 0; i < figli.Count; i++)
        if (figli[i] >= 0 && cambiati.Contains(figli[i]))
        {
          figli[i] = -1;
          ArchiTolti++;
        }

      var arrivati = new HashSet<int>();
      foreach (int r in cambiati)
      {
        ct.ThrowIfCancellationRequested();
        rilette.Add(r);
        int uno = RileggiUno(volume, r, buffer, estensioniEBase);
        // A returned base record is reread in the next round unless it was already reread; at most
        // four rounds follow these chains.
        if (uno > 0 && uno < T.Record && !rilette.Contains(uno))
          arrivati.Add(uno);
      }
      cambiati = arrivati;
    }
    _struttura = null; // i legami cambiano, la tabella semplificata si rifà
    DaSalvare = true;
    // Compaction happens only when more than 50,000 links, and more than a quarter of all of them,
    // are dead.
    if (ArchiTolti > 50_000 && ArchiTolti > T.Figlio.Count / 4)
      Compatta();
    // Comparing against the count taken at the start reports only failures from this update.
    if (RiletturaNonRiuscite > nonLetti)
    {
      Log.Warn("indice", $"indice del disco {Lettera}: {RiletturaNonRiuscite - nonLetti} record cambiati non si sono riletti: l'aggiornamento non vale, l'indice va riletto per intero");
      return false;
    }
    return true;
  }

  /// <summary>Rilegge il record scritto di nuovo e le sue estensioni degli attributi fuori scheda: ridà il record di base da rileggere dopo (0 se non ce n'è)</summary>
  private int RileggiUno(SafeFileHandle volume, int r, byte[] risposta, List<int> estensioni)
  {
    (byte stato, long dimensione, long occupato, long allocato) prima = (T.Stato[r], T.Dimensione[r], T.Occupato[r], T.Allocato[r]);
    T.Azzera(r);
    if (!ChiediIlRecord(volume, r, risposta, out int letti))
      return 0; // le misure restano azzerate
    Span<byte> sua = risposta.AsSpan(12, letti);
    // se il record è un'estensione si ridà il suo record di base
    long diBase = BinaryPrimitives.ReadInt64LittleEndian(sua[32..]) & 0xFFFF_FFFF_FFFF;
    if (diBase != 0)
      return (int)Math.Min(diBase, int.MaxValue);
    estensioni.Clear();
    var elencoFuoriScheda = new IndiceDelDisco.ElencoFuoriScheda();
    IndiceDelDisco.Interpreta(T, r, sua, giaAggiustato: true, estensioni, -1, elencoFuoriScheda);
    if (elencoFuoriScheda.Pezzi is not null)
    {
      if (_byteCluster == 0)
        _byteCluster = IndiceDelDisco.ByteDelCluster(volume);
      // l'elenco fuori scheda dà le estensioni, letto dal disco
      if (!IndiceDelDisco.EstensioniDallElencoFuoriScheda(elencoFuoriScheda, r, _byteCluster, (dove, quanti) =>
          {
            var dentro = new byte[quanti];
            return RandomAccess.Read(volume, dentro, dove) == quanti ? dentro : null;
          }, estensioni))
      {
        // elenco non letto: il file tiene le misure di prima
        T.Dimensione[r] = prima.dimensione; T.Occupato[r] = prima.occupato; T.Allocato[r] = prima.allocato;
        // Only bits 4 and 16 of the old state are carried back, since the measures restored on the
        // line above belong with them; the other bits keep what Interpreta set.
        T.Stato[r] |= (byte)(prima.stato & 20);
        Log.Warn("indice", $"indice del disco {Lettera}: l'elenco degli attributi fuori scheda del record {r.ToString(CultureInfo.InvariantCulture)} non si e' letto, il file tiene le misure di prima");
      }
    }
    foreach (int e in estensioni)
      if (e >= 0 && e < T.Record && ChiediIlRecord(volume, e, risposta, out int lettiE))
        IndiceDelDisco.Interpreta(T, e, risposta.AsSpan(12, lettiE), giaAggiustato: true, null, r, null);
    return 0;
  }

  /// <summary>Si fa dare dal volume un record del catalogo per numero</summary>
  private bool ChiediIlRecord(SafeFileHandle volume, int numero, byte[] risposta, out int lunghezza)
  {
    lunghezza = 0;
    byte[] dati = new byte[8];
    BinaryPrimitives.WriteInt64LittleEndian(dati, numero);
    if (!DeviceIoControl(volume, FsctlGetNtfsFileRecord, dati, 8, risposta, risposta.Length, out int letti, IntPtr.Zero) || letti < 60)
    {
      int erroreDiEssa = Marshal.GetLastWin32Error();
      // si scrivono solo i primi cinque
      if (RiletturaNonRiuscite++ < 5)
        Log.Warn("indice", $"indice del disco {Lettera}: Windows non ha dato il record {numero.ToString(CultureInfo.InvariantCulture)} " +
                           $"(errore {erroreDiEssa.ToString(CultureInfo.InvariantCulture)}, {letti.ToString(CultureInfo.InvariantCulture)} byte)");
      return false;
    }
    // un record ancora in uso torna col suo numero; se non ci torna quel numero non esiste più o è un altro file
    if ((BinaryPrimitives.ReadInt64LittleEndian(risposta) & 0xFFFF_FFFF_FFFF) != numero)
      return false;
    // The length is the smaller of what the record declares at offset 8 and what actually arrived
    // after the 12-byte header, so a short answer never gets read past its end.
    lunghezza = Math.Min(BinaryPrimitives.ReadInt32LittleEndian(risposta.AsSpan(8)), letti - 12);
    return lunghezza >= 48 && lunghezza <= T.ByteRecord;
  }

  /// <summary>Toglie dalla tabella le voci che non sono più neanche gli archi: negli aggiornamenti piccoli sono pochi posti, e tenerli non fa male
  /// — ma fra una compattazione e l'altra i record spariti si sommano</summary>
  internal void Compatta()
  {
    IndiceDelDisco.Tabella t = T;
    int vivi = t.Figlio.Count - ArchiTolti;
    var figlio = new List<int>(vivi);
    var genitore = new List<int>(vivi);
    var dove = new List<int>(vivi);
    var lungo = new List<byte>(vivi);
    // The name buffer keeps at least 64K characters, the same floor LeggiLaTabella uses.
    var nomi = new char[Math.Max(1 << 16, t.NomiUsati)];
    int fine = 0;
    for (int i = 0; i < t.Figlio.Count; i++)
    {
      if (t.Figlio[i] < 0) continue;
      figlio.Add(t.Figlio[i]);
      genitore.Add(t.Genitore[i]);
      int n = t.NomeLungo[i];
      Array.Copy(t.Nomi, t.NomeDove[i], nomi, fine, n);
      dove.Add(fine);
      // Names are stored with a one-byte length, so a name is at most 255 characters.
      lungo.Add((byte)n);
      fine += n;
    }
    t.Figlio = figlio;
    t.Genitore = genitore;
    t.NomeDove = dove;
    t.NomeLungo = lungo;
    t.Nomi = nomi;
    t.NomiUsati = fine;
    // Every link copied here is alive, so the dead count goes back to zero together with the new
    // lists.
    ArchiTolti = 0;
    _struttura = null; // gli indici degli archi sono cambiati, la tabella semplificata si rifà
  }

  /// <summary>Il numero di catalogo della cartella dentro al disco, o -1 se col nome non ci si arriva</summary>
  public int Trova(string percorso)
  {
    string intero;
    try { intero = Path.GetFullPath(percorso); } catch { return -1; }
    if (!intero.StartsWith(Lettera, StringComparison.OrdinalIgnoreCase))
      return -1;
    // Trailing backslashes are trimmed, so the drive root leaves nothing to walk and the result is
    // record 5.
    ReadOnlySpan<char> rimasto = intero.AsSpan(Lettera.Length).TrimEnd('\\');
    var st = St;
    int d = RecordRadice;
    while (rimasto.Length > 0)
    {
      int punto = rimasto.IndexOf('\\');
      var nome = punto < 0 ? rimasto : rimasto[..punto];
      rimasto = punto < 0 ? [] : rimasto[(punto + 1)..];
      // Empty pieces from doubled backslashes are skipped.
      if (nome.Length == 0)
        continue;
      int figlio = -1;
      for (int i = st.Inizio[d]; i < st.Inizio[d + 1]; i++)
      {
        int v = st.Figli[i];
        if (T.HaNome(v, nome)) { figlio = T.Figlio[v]; break; }
      }
      // A missing name leaves figlio at -1; system records below 24 are also refused.
      if (figlio < PrimoRecordUtente)
        return -1;
      byte st2 = T.Stato[figlio];
      // Bits 1 and 2 must both be set and bit 4 clear; otherwise the walk stops with -1.
      if ((st2 & 3) != 3 || (st2 & 4) != 0)
        return -1; // file, capolinea o qualcosa andato storto
      d = figlio;
    }
    return d;
  }

  /// <summary>Quanto pesa ogni cartella direttamente dentro a <paramref name="cartella"/></summary>
  public Dictionary<string, IndiceDelDisco.Misura> MisuraFigli(string cartella, CancellationToken ct)
  {
    int d = Trova(cartella);
    return d < 0 ? null : IndiceDelDisco.SommaFigli(T, St, d, ct);
  }

  /// <summary>Quanto pesa la cartella col suo contenuto: byte e file che ci stanno dentro</summary>
  public (long @byte, int file)? Misura(string cartella, CancellationToken ct)
  {
    int d = Trova(cartella);
    if (d < 0)
      return null;
    var (totale, file, _) = IndiceDelDisco.SommaSotto(T, St, d, new bool[T.Record], new Stack<int>(), ct);
    return (totale, file);
  }

  /// <summary>Tutti i file dentro a <paramref name="radice"/> col loro peso e la data dell'ultima modifica, senza le cartelle che <paramref name="salta"/> esclude</summary>
  public List<FileDellIndice> File(string radice, long minimo, Func<string, bool> salta, CancellationToken ct, out int visti)
  {
    visti = 0;
    int d = Trova(radice);
    if (d < 0)
      return null;
    var st = St;
    var ris = new List<FileDellIndice>();
    var da = new Stack<(int d, string percorso)>();
    string col;
    try { col = Path.GetFullPath(radice).TrimEnd('\\'); } catch { return null; }
    da.Push((d, col));
    int giro = 0;
    while (da.Count > 0)
    {
      // Cancellation is checked only once every 256 folders popped from the stack.
      if ((++giro & 255) == 0) ct.ThrowIfCancellationRequested();
      (int dir, string percorso) = da.Pop();
      for (int i = st.Inizio[dir]; i < st.Inizio[dir + 1]; i++)
      {
        int v = st.Figli[i];
        int figlio = T.Figlio[v];
        if (figlio < PrimoRecordUtente) continue;
        byte st2 = T.Stato[figlio];
        if ((st2 & 1) == 0)
          continue;
        if ((st2 & 2) != 0) // cartella
        {
          if ((st2 & 4) != 0) // capolinea
            continue;
          string dove = percorso + "\\" + T.NomeDi(v);
          bool no;
          // A failing exclusion callback excludes the folder rather than ending the listing.
          try { no = salta != null && salta(dove); } catch { no = true; }
          if (!no)
            da.Push((figlio, dove));
        }
        else
        {
          visti++;
          long dimensione = T.Dimensione[figlio];
          if (dimensione < minimo)
            continue;
          DateTime ultima;
          // A file time that DateTime cannot represent becomes MinValue.
          try { ultima = DateTime.FromFileTimeUtc(T.Modificato[figlio]); } catch { ultima = DateTime.MinValue; }
          bool conta = (st2 & 4) != 0 && (st2 & 64) == 0;
          ris.Add(new FileDellIndice(percorso + "\\" + T.NomeDi(v), dimensione, ultima, conta));
        }
      }
    }
    return ris;
  }

  /// <summary>Tutti i file dentro a <paramref name="radice"/> col loro peso e se stanno direttamente nella radice</summary>
  public List<(string percorso, long @byte, bool nascosta)> FileDaPulire(string radice, CancellationToken ct)
  {
    int d = Trova(radice);
    if (d < 0)
      return null;
    string col;
    try { col = Path.GetFullPath(radice).TrimEnd('\\'); } catch { return null; }
    var st = St;
    var ris = new List<(string percorso, long @byte, bool nascosta)>();
    var da = new Stack<(int d, string percorso)>();
    // ogni cartella si scende una volta sola
    var gia = new HashSet<int> { d };
    da.Push((d, col));
    int giro = 0;
    while (da.Count > 0)
    {
      if ((++giro & 255) == 0) ct.ThrowIfCancellationRequested();
      (int dir, string percorso) = da.Pop();
      for (int i = st.Inizio[dir]; i < st.Inizio[dir + 1]; i++)
      {
        int v = st.Figli[i];
        int figlio = T.Figlio[v];
        if (figlio < PrimoRecordUtente) continue;
        byte st2 = T.Stato[figlio];
        if ((st2 & 1) == 0)
          continue;
        if ((st2 & 2) != 0)
        {
          if ((st2 & 4) == 0 && gia.Add(figlio))
            da.Push((figlio, percorso + "\\" + T.NomeDi(v)));
        }
        else ris.Add((percorso + "\\" + T.NomeDi(v), IndiceDelDisco.ByteContati(T, figlio), dir == d));
      }
    }
    return ris;
  }

  /// <summary>Scrive l'indice su disco, con i dati del volume, da dove aggiornarlo; <c>false</c> se non è riuscito — l'indice in ogni caso resta in memoria</summary>
  public bool Salva(string file)
  {
    try
    {
      // Saving writes only live links, so compacting first keeps dead entries out of the file.
      if (ArchiTolti > 0)
        Compatta();
      IndiceDelDisco.Tabella t = T;
      // Writing to a temporary file and then moving it over the old one means a failed write
      // leaves the previous index in place.
      string temp = file + ".tmp";
      Directory.CreateDirectory(Path.GetDirectoryName(file)!);
      using (var s = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
      {
        // The 64-byte header: signature, version, serial number, journal id, USN, full-read ticks,
        // then the record, link, name and record-size counts; bytes 56 to 63 are zero.
        Span<byte> p = stackalloc byte[64];
        BinaryPrimitives.WriteUInt32LittleEndian(p, Firma);
        BinaryPrimitives.WriteInt32LittleEndian(p[4..], Versione);
        BinaryPrimitives.WriteInt64LittleEndian(p[8..], NumeroDiSerie);
        BinaryPrimitives.WriteUInt64LittleEndian(p[16..], Giornale);
        BinaryPrimitives.WriteInt64LittleEndian(p[24..], Usn);
        BinaryPrimitives.WriteInt64LittleEndian(p[32..], LettoPerInteroUtc.Ticks);
        BinaryPrimitives.WriteInt32LittleEndian(p[40..], t.Record);
        BinaryPrimitives.WriteInt32LittleEndian(p[44..], t.Figlio.Count);
        BinaryPrimitives.WriteInt32LittleEndian(p[48..], t.NomiUsati);
        BinaryPrimitives.WriteInt32LittleEndian(p[52..], t.ByteRecord);
        s.Write(p);
        // These arrays are written in the order LeggiLaTabella reads them back; changing one side
        // means changing the other.
        s.Write(MemoryMarshal.AsBytes(t.Dimensione.AsSpan(0, t.Record)));
        s.Write(MemoryMarshal.AsBytes(t.Occupato.AsSpan(0, t.Record)));
        s.Write(MemoryMarshal.AsBytes(t.Allocato.AsSpan(0, t.Record)));
        s.Write(MemoryMarshal.AsBytes(t.Modificato.AsSpan(0, t.Record)));
        s.Write(t.Stato.AsSpan(0, t.Record));
        s.Write(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(t.Figlio)));
        s.Write(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(t.Genitore)));
        s.Write(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(t.NomeDove)));
        s.Write(CollectionsMarshal.AsSpan(t.NomeLungo));
        s.Write(MemoryMarshal.AsBytes(t.Nomi.AsSpan(0, t.NomiUsati)));
        // la firma in fondo: se il file non si scrive per intero, non la si trova e non lo si carica dopo
        s.Write(p[..4]);
      }
      System.IO.File.Move(temp, file, overwrite: true);
      DaSalvare = false;
      return true;
    }
    catch (Exception e)
    {
      Log.Warn("indice", $"indice del disco {Lettera} non salvato: {e.Message}");
      return false;
    }
  }

  /// <summary>L'indice scritto da <see cref="Salva"/>, se è di questo volume (stesso numero di serie) e si legge per intero; altrimenti <c>null</c></summary>
  public static IndiceDelVolume? Carica(string file, string lettera, long numeroDiSerie)
  {
    try
    {
      if (!System.IO.File.Exists(file)) return null;
      using var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
      Span<byte> p = stackalloc byte[64];
      f.ReadExactly(p);
      // The header is the one Salva writes; another signature, version or volume is not this index.
      if (BinaryPrimitives.ReadUInt32LittleEndian(p) != Firma || BinaryPrimitives.ReadInt32LittleEndian(p[4..]) != Versione
          || BinaryPrimitives.ReadInt64LittleEndian(p[8..]) != numeroDiSerie)
        return null;
      int record = BinaryPrimitives.ReadInt32LittleEndian(p[40..]), archi = BinaryPrimitives.ReadInt32LittleEndian(p[44..]);
      int nomi = BinaryPrimitives.ReadInt32LittleEndian(p[48..]), byteRecord = BinaryPrimitives.ReadInt32LittleEndian(p[52..]);
      if (record < 0 || archi < 0 || nomi < 0) return null;
      var t = LeggiLaTabella(f, record, archi, nomi, byteRecord);
      if (t is null) return null;
      return new IndiceDelVolume(lettera, t)
      {
        NumeroDiSerie = numeroDiSerie,
        Giornale = BinaryPrimitives.ReadUInt64LittleEndian(p[16..]),
        Usn = BinaryPrimitives.ReadInt64LittleEndian(p[24..]),
        LettoPerInteroUtc = new DateTime(BinaryPrimitives.ReadInt64LittleEndian(p[32..]), DateTimeKind.Utc),
        AggiornatoUtc = DateTime.UtcNow,
      };
    }
    catch (Exception e)
    {
      Log.Warn("indice", $"indice salvato del disco {lettera} non letto: {e.Message}");
      return null;
    }
  }

  /// <summary>Legge la tabella scritta da <see cref="Salva"/> dopo l'intestazione; <c>null</c> se la firma in fondo manca o gli indici non tornano</summary>
  private static IndiceDelDisco.Tabella LeggiLaTabella(Stream f, int record, int archi, int nomi, int byteRecord)
  {
    var t = new IndiceDelDisco.Tabella
    {
      Completo = true,
      Record = record,
      ByteRecord = byteRecord,
      NomiUsati = nomi,
      Dimensione = new long[record],
      Occupato = new long[record],
      Allocato = new long[record],
      Modificato = new long[record],
      Stato = new byte[record],
      Nomi = new char[Math.Max(1 << 16, nomi)],
    };
    f.ReadExactly(MemoryMarshal.AsBytes(t.Dimensione.AsSpan()));
    f.ReadExactly(MemoryMarshal.AsBytes(t.Occupato.AsSpan()));
    f.ReadExactly(MemoryMarshal.AsBytes(t.Allocato.AsSpan()));
    f.ReadExactly(MemoryMarshal.AsBytes(t.Modificato.AsSpan()));
    f.ReadExactly(t.Stato.AsSpan());
    t.Figlio = Lista<int>(f, archi);
    t.Genitore = Lista<int>(f, archi);
    t.NomeDove = Lista<int>(f, archi);
    t.NomeLungo = Lista<byte>(f, archi);
    f.ReadExactly(MemoryMarshal.AsBytes(t.Nomi.AsSpan(0, nomi)));
    Span<byte> fine = stackalloc byte[4];
    f.ReadExactly(fine);
    if (BinaryPrimitives.ReadUInt32LittleEndian(fine) != Firma)
      return null;
    // si guardano gli indici prima di darli a chi poi cammina l'albero: un file scritto a metà cade qui, non sotto
    for (int i = 0; i < archi; i++)
      if (t.Figlio[i] >= record || t.Genitore[i] < 0 || t.NomeDove[i] < 0 || t.NomeDove[i] + t.NomeLungo[i] > nomi)
        return null;
    return t;
  }

  private static List<TVoce> Lista<TVoce>(Stream f, int quanti) where TVoce : unmanaged
  {
    var l = new List<TVoce>(quanti);
    // SetCount sizes the list without filling it, so ReadExactly writes straight into its backing
    // array.
    CollectionsMarshal.SetCount(l, quanti);
    f.ReadExactly(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(l)));
    return l;
  }

  /// <summary>A che punto è il giornale delle variazioni del volume</summary>
  internal static bool InterrogaIlGiornale(SafeFileHandle volume, out ulong giornale, out long primoUsn, out long prossimoUsn)
  {
    giornale = 0;
    primoUsn = 0;
    prossimoUsn = 0;
    byte[] risposta = new byte[80];
    if (!DeviceIoControl(volume, FsctlQueryUsnJournal, null, 0, risposta, risposta.Length, out int letti, IntPtr.Zero) || letti < 56)
      return false;
    giornale = BinaryPrimitives.ReadUInt64LittleEndian(risposta);
    long sfoltito = BinaryPrimitives.ReadInt64LittleEndian(risposta.AsSpan(8));
    prossimoUsn = BinaryPrimitives.ReadInt64LittleEndian(risposta.AsSpan(16));
    long primoVero = BinaryPrimitives.ReadInt64LittleEndian(risposta.AsSpan(24));
    // The first usable USN is the larger of the lowest valid USN and the first USN still present
    // in the journal.
    primoUsn = Math.Max(sfoltito, primoVero);
    // A zero journal id is treated as no journal at all.
    return giornale != 0;
  }

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool DeviceIoControl(SafeFileHandle h, uint codice, byte[] dentro, int lungDentro,
                                             byte[] fuori, int lungFuori, out int restituiti, IntPtr overlapped);
}
