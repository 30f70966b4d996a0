using BraleTra.Helpers;



namespace BraleTra.Services;



/// <summary>Riunisce quello che serve per il riepilogo in parole comuni:

/// il riepilogo del giorno e quel che conviene fare.</summary>

public sealed class DatiFamiglia

{

    /// <summary>Quando è stata fatta questa lettura del computer.</summary>

    public DateTime Adesso = DateTime.Now;



    /// <summary>Come si chiama il computer, per chi lo riconosce da

    /// più di uno.</summary>

    public string Pc = "";



    /// <summary>Il riepilogo del giorno.</summary>

    public HealthReport Report = new();



    /// <summary>Il quadro del momento del computer.</summary>

    public Models.SystemSnapshot Snapshot = new();



    /// <summary>Quanti programmi partono insieme a Windows (-1 se non si è

    /// riusciti a contarli).</summary>

    public int ProgrammiAllAvvio = -1;



    /// <summary>Quanti secondi ci mette ad avviarsi (-1 se non riesce a

    /// vederlo).</summary>

    public double SecondiAvvio = -1;



    /// <summary>Quanti errori nell’ultima settimana (-1 se non si riesce a

    /// leggerli).</summary>

    public int ErroriSettimana = -1;



    /// <summary>Quante cose ci sono ancora da guardare (-1 se non si riesce a

    /// leggerle).</summary>

    public int CoseDaGuardare = -1;



    /// <summary>Quando è stato fatto l’ultimo backup (null se mai).</summary>

    public DateTime? UltimoBackup;



    /// <summary>Com’è lo stato del backup.</summary>

    public StatoDelBackup StatoBackup;



    /// <summary>Se i punti di ripristino si sono potuti leggere, così un

    /// numero zero può voler dire nessun punto.</summary>

    public bool PuntiRipristinoLetti;



    /// <summary>Quanti punti salvati restano nel computer.</summary>

    public int PuntiRipristino;



    /// <summary>Quando è stato fatto l’ultimo punto salvato (null se

    /// mai).</summary>

    public DateTime? UltimoPuntoRipristino;



    /// <summary>Chi sta facendo da protezione adesso.</summary>

    public string ProtettoDa = "";



    /// <summary>Quanti consigli ci sono in tutto.</summary>

    public int ConsigliTotali;



    /// <summary>Quanto spazio si libera levando i file e i programmi

    /// inutili.</summary>

    public long LiberabiliSubito;



    /// <summary>Se c’è qualcosa da sistemare.</summary>

    public bool QualcosaDaSistemare;



    /// <summary>Le azioni proposte.</summary>

    public List<ReportService.AzioneDaFare> Consigli = new();

}



/// <summary>Il riepilogo in parole comuni.</summary>

public sealed class RiepilogoFamiglia

{

    /// <summary>Il verdetto sul computer nel suo insieme.</summary>

    public string Verdetto = "";



    /// <summary>I controlli uno per uno, così si vede dove non torna qualcosa.</summary>

    public List<PuntoFamiglia> Punti = new();



    /// <summary>I consigli da mostrare.</summary>

    public List<ConsiglioFamiglia> Consigli = new();



    /// <summary>Quando è stata fatta questa lettura del computer.</summary>

    public string Quando = "";



    /// <summary>Il titolo del riepilogo.</summary>

    public string Titolo = "";



    /// <summary>Come si chiama il computer, così chi ne segue più di uno

    /// sa quale ha davanti.</summary>

    public string Pc = "";



    /// <summary>Una nota su quanto è completa la lettura.</summary>

    public string NotaCompletezza = "";



    /// <summary>Se ci sono altri consigli oltre a questi.</summary>

    public bool AltriConsigli;



    /// <summary>Una riga sola, già pronta.</summary>

    public string NotaOnesta = "";



    /// <summary>Il voto complessivo.</summary>

    public int Voto;



    /// <summary>Il giudizio in una parola sola: verde, giallo o rosso.

    /// Si distingue da Verdetto, che è la frase pronunciata ad alta voce.</summary>

    public string Semaforo = "grigio";

}



/// <summary>Un controllo del riepilogo, con il suo stato e la sua frase.</summary>

public sealed class PuntoFamiglia

{

    /// <summary>
    /// Short name of the check, shown next to its state.
    /// </summary>
    public string Nome = "";



    /// <summary>
    /// Starts as "grigio", the same neutral value as Semaforo, until the check is judged.
    /// </summary>
    public string Stato = "grigio";



    /// <summary>
    /// The sentence that explains this single check.
    /// </summary>
    public string Testo = "";

}



/// <summary>Un consiglio detto in parole comuni.</summary>

public sealed class ConsiglioFamiglia

{

    /// <summary>
    /// What to do, in a few words.
    /// </summary>
    public string Titolo = "";



    /// <summary>
    /// Why it is worth doing, so the advice is not followed blindly.
    /// </summary>
    public string Perche = "";



    /// <summary>
    /// Where in Windows or in the app the action is found.
    /// </summary>
    public string Dove = "";



    /// <summary>
    /// Kept as text, so the order and the wording are decided by whoever fills it.
    /// </summary>
    public string Priorita = "";

}
