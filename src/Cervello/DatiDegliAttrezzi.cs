using System;
using System.Collections.Generic;

namespace BraleTra.Cervello;

// Quel che gli attrezzi leggono e fanno, nella forma in cui lo racconta uno skill.

/// <summary>Un'impostazione com'è adesso su questo computer.</summary>
public sealed class StatoImpostazione
{
    public string Chiave { get; set; } = "";
    /// <summary>"on"/"off" per un interruttore, il valore scelto per una scelta.</summary>
    public string Valore { get; set; } = "";
    public bool Modificabile { get; set; } = true;
    public string PercheNo { get; set; } = "";
}

/// <summary>La diagnosi di un dottore, letta per la chat.</summary>
public sealed class DiagnosiDelDottore
{
    /// <summary>Falso se il dottore non è riuscito a leggere niente di preciso.</summary>
    public bool Letta { get; set; }
    public bool APosto { get; set; }
    /// <summary>La causa più probabile sta fuori dal computer.</summary>
    public bool CausaFuori { get; set; }
    public string Spiegazione { get; set; } = "";
    public List<string> Segnali { get; set; } = new();
    /// <summary>La chiave della riparazione del catalogo che il dottore propone, "" se nessuna.</summary>
    public string CuraChiave { get; set; } = "";
    public string CuraTitolo { get; set; } = "";
    public string CuraConferma { get; set; } = "";
    public bool CuraAnnullabile { get; set; }
    /// <summary>La cura riaccende qualcosa che era stato spento.</summary>
    public bool ServeRiattivare { get; set; }
}

/// <summary>Quanto si può pulire adesso, categoria per categoria.</summary>
public sealed class RilevazionePulizia
{
    public bool Riuscita { get; set; }
    public string Errore { get; set; } = "";
    /// <summary>I byte delle categorie che la pulizia sceglie da sola.</summary>
    public long BytePredefiniti { get; set; }
    public long ByteCestino { get; set; }
    /// <summary>Il totale che mostra la schermata di pulizia.</summary>
    public long ByteTotaleComeSchermata { get; set; }
    public List<VoceCategoria> Categorie { get; set; } = new();
}

/// <summary>Una categoria di file da pulire.</summary>
public sealed class VoceCategoria
{
    public string Nome { get; set; } = "";
    public string Descrizione { get; set; } = "";
    public long Byte { get; set; }
    public int File { get; set; }
    /// <summary>Sistema, programmi o browser.</summary>
    public string Famiglia { get; set; } = "";
    /// <summary>Una volta tolta non si recupera (il Cestino).</summary>
    public bool Irreversibile { get; set; }
    public bool NelleSceltePredefinite { get; set; }
    /// <summary>Il programma a cui appartiene è aperto.</summary>
    public bool InUso { get; set; }
    public bool NonSiPulisce { get; set; }
}

/// <summary>Quel che una pulizia ha fatto davvero.</summary>
public sealed class EsitoPulizia
{
    public bool Riuscita { get; set; }
    public string Errore { get; set; } = "";
    /// <summary>Lo spazio libero guadagnato sul disco.</summary>
    public long ByteLiberati { get; set; }
    /// <summary>I byte tolti dalle cartelle, anche quando sono finiti in una zona di sicurezza.</summary>
    public long ByteTolti { get; set; }
    public int FileCancellati { get; set; }
    public int FileSaltati { get; set; }
    public List<string> ProgrammiAperti { get; set; } = new();
    /// <summary>L'esito intero del servizio di pulizia.</summary>
    public BraleTra.Services.CleanupResult? Intero { get; set; }
}

/// <summary>Un file grande delle cartelle dell'utente.</summary>
public sealed class FileGrande
{
    public string Nome { get; set; } = "";
    public string Percorso { get; set; } = "";
    public long Byte { get; set; }
    /// <summary>La data dell'ultima modifica, già scritta; "" se non si sa.</summary>
    public string UltimaModifica { get; set; } = "";
}

/// <summary>Le copie identiche trovate fra i file dell'utente.</summary>
public sealed class RilevazioneDoppioni
{
    public bool Riuscita { get; set; }
    public string Errore { get; set; } = "";
    public string Dove { get; set; } = "";
    public int FileGuardati { get; set; }
    public int GruppiTotali { get; set; }
    public long ByteSprecatiTotali { get; set; }
    /// <summary>I gruppi più pesanti, fino al numero chiesto.</summary>
    public List<GruppoDoppi> Gruppi { get; set; } = new();
}

/// <summary>Un file e le sue copie identiche.</summary>
public sealed class GruppoDoppi
{
    public string Nome { get; set; } = "";
    public string Percorso { get; set; } = "";
    /// <summary>Il peso di una copia.</summary>
    public long Byte { get; set; }
    /// <summary>Quel che si libera tenendone una sola.</summary>
    public long ByteSprecati { get; set; }
    /// <summary>Dove stanno le altre copie.</summary>
    public List<string> Altre { get; set; } = new();
}

/// <summary>Cosa c'è nel Cestino.</summary>
public sealed class RilevazioneCestino
{
    public bool Riuscita { get; set; }
    public int Quanti { get; set; }
    public List<string> PrimiNomi { get; set; } = new();
    public string PiuRecente { get; set; } = "";
}

/// <summary>Gli avanzi dei programmi disinstallati.</summary>
public sealed class RilevazioneResidui
{
    public bool Riuscita { get; set; }
    public string Errore { get; set; } = "";
    public List<VoceResiduo> Voci { get; set; } = new();
}

/// <summary>Un avanzo: una cartella o una chiave di registro rimasta.</summary>
public sealed class VoceResiduo
{
    public string Percorso { get; set; } = "";
    public string Programma { get; set; } = "";
    /// <summary>Cartella, chiave di registro…, già detto a parole.</summary>
    public string Tipo { get; set; } = "";
    public long Byte { get; set; }
    /// <summary>Da 0 a 1: quanto è sicuro che sia davvero un avanzo.</summary>
    public double Confidenza { get; set; }
}

/// <summary>Quel che la rimozione degli avanzi ha fatto.</summary>
public sealed class EsitoResidui
{
    public bool Riuscita { get; set; }
    public string Errore { get; set; } = "";
    public int Rimossi { get; set; }
    public int Falliti { get; set; }
    public long ByteLiberati { get; set; }
}

/// <summary>La copia del registro prima di toccarlo.</summary>
public sealed class EsitoCopiaRegistro
{
    public bool Riuscita { get; set; }
    public string Errore { get; set; } = "";
    public string Percorso { get; set; } = "";
    public long Byte { get; set; }
}

/// <summary>Un programma installato.</summary>
public sealed class VoceProgramma
{
    public string Nome { get; set; } = "";
    public string Editore { get; set; } = "";
    public long Byte { get; set; }
    /// <summary>Installato per tutto il computer, non solo per questo utente.</summary>
    public bool PerTuttoIlComputer { get; set; }
}

/// <summary>Un programma che ha una versione nuova.</summary>
public sealed class VoceAggiornamento
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    public string VersioneAttuale { get; set; } = "";
    public string VersioneNuova { get; set; } = "";
}

/// <summary>Un processo in esecuzione.</summary>
public sealed class VoceProcesso
{
    public int Pid { get; set; }
    public string Nome { get; set; } = "";
    public double MemoriaMb { get; set; }
    /// <summary>Un processo di Windows: non si chiude.</summary>
    public bool Critico { get; set; }
}

/// <summary>Un'ottimizzazione di Windows che si può attivare.</summary>
public sealed class VoceOttimizzazione
{
    public string Nome { get; set; } = "";
    public bool GiaAttiva { get; set; }
}

/// <summary>Quel che l'ottimizzazione ha attivato.</summary>
public sealed class EsitoOttimizzazione
{
    public bool Riuscita { get; set; }
    public string Errore { get; set; } = "";
    public int Applicate { get; set; }
    public List<string> Nomi { get; set; } = new();
}

/// <summary>Il piano energetico attivo.</summary>
public sealed class ProfiloEnergia
{
    public string Nome { get; set; } = "";
}

/// <summary>Il Profilo Gioco e quel che tocca.</summary>
public sealed class StatoGioco
{
    public bool Attiva { get; set; }
    public string PianoEnergetico { get; set; } = "";
    public bool GameModeDiWindows { get; set; }
}

/// <summary>Come è andata la creazione di un punto di ripristino.</summary>
public sealed class EsitoPunto
{
    public bool Creato { get; set; }
    /// <summary>Non si è nemmeno provato (la protezione è spenta, mancano i permessi…).</summary>
    public bool NonTentato { get; set; }
    public string Perche { get; set; } = "";
    /// <summary>Quel che si è dovuto preparare prima, detto a parole ("" se niente).</summary>
    public string Preparazione { get; set; } = "";
}

/// <summary>I driver letti, con quelli che vale la pena controllare.</summary>
public sealed class DriverLetti
{
    public bool Misurato { get; set; }
    /// <summary>I driver installati in tutto.</summary>
    public int Totale { get; set; }
    /// <summary>I driver dei componenti chiave, quelli guardati.</summary>
    public int Controllati { get; set; }
    /// <summary>Da quanti anni un driver conta come da controllare.</summary>
    public int SogliaAnni { get; set; }
    public string Spiegazione { get; set; } = "";
    public List<VoceDriverDaControllare> DaControllare { get; set; } = new();
    public List<string> SoloDriverDiWindows { get; set; } = new();
}

/// <summary>Un gruppo di driver vecchi, con dove cercarne uno nuovo.</summary>
public sealed class VoceDriverDaControllare
{
    public string Categoria { get; set; } = "";
    /// <summary>La categoria con l'articolo, per dirla in una frase ("la scheda video").</summary>
    public string ConArticolo { get; set; } = "";
    /// <summary>I produttori, già uniti in una riga.</summary>
    public string Produttori { get; set; } = "";
    /// <summary>La data del driver più vecchio e del più recente, già scritte.</summary>
    public string Data { get; set; } = "";
    public string DataPiuRecente { get; set; } = "";
    public int Anni { get; set; }
    public int Quanti { get; set; }
    public List<string> Dispositivi { get; set; } = new();
    public string DoveCercare { get; set; } = "";
    /// <summary>La pagina sicura del produttore, "" se non se ne conosce una.</summary>
    public string Pagina { get; set; } = "";
}
