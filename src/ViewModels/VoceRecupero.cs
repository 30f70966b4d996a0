using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Helpers;
using Recupero = BraleTra.Services.Recupero;

namespace BraleTra.ViewModels;

/// <summary>Un file visto in recupero. ToString viene detto dai Controlli di accessibilità.</summary>
public sealed class VoceRecupero : ObservableObject
{
    private bool _scelto;

    /// <summary>
    /// The file is kept as given and never replaced; every text property below reads from it on
    /// each get, so a change in the file shows only when the binding is refreshed from outside.
    /// </summary>
    public VoceRecupero(Recupero.FileRecuperabile file)
    {
        File = file;
    }

    public Recupero.FileRecuperabile File { get; }

    public bool Scelto
    {
        get => _scelto;
        set => SetProperty(ref _scelto, value);
    }

    public string Nome => File.Nome;
    /// <summary>
    /// An empty or null original path shows "-" so the column never looks blank.
    /// </summary>
    public string Percorso => string.IsNullOrEmpty(File.PercorsoOriginale) ? "-" : File.PercorsoOriginale;
    public string Dimensione => Recupero.RegoleDiSicurezza.Misura(File.Dimensione);

    /// <summary>
    /// The deletion date wins over the modification date; with neither, the text is "-".
    /// EtichettaData follows the same order, so the label always matches the date shown.
    /// </summary>
    public string Quando => File.DataEliminazione.HasValue
        ? File.DataEliminazione.Value.ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate)
        : (File.DataModifica.HasValue
            ? File.DataModifica.Value.ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate)
            : "-");

    /// <summary>Nome, stato e dimensione in una frase sola, per chi usa Controlli.</summary>
    public override string ToString() => $"{Nome}, {Stato}, {Dimensione}";

    /// <summary>
    /// Parziale and Danneggiato both read "Damaged" here; StatoSpiegato and
    /// PercheNonSiPuoRecuperare are where the two are told apart.
    /// </summary>
    public string Stato => File.Stato switch
    {
        Recupero.StatoRecupero.Recuperabile => Loc.T("Recuperabile", "Recoverable"),
        Recupero.StatoRecupero.Parziale => Loc.T("Danneggiato", "Damaged"),
        Recupero.StatoRecupero.Sovrascritto => Loc.T("Sovrascritto", "Overwritten"),
        Recupero.StatoRecupero.Danneggiato => Loc.T("Danneggiato", "Damaged"),
        _ => Loc.T("Da verificare", "Needs checking")
    };

    /// <summary>
    /// Any other integrity value, including one added later to the enum, shows "-" instead of a
    /// word.
    /// </summary>
    public string Integrita => File.Integrita switch
    {
        Recupero.IntegritaFile.Integro => Loc.T("Integro", "Intact"),
        Recupero.IntegritaFile.Troncato => Loc.T("Incompleto", "Incomplete"),
        Recupero.IntegritaFile.Illeggibile => Loc.T("Non apribile", "Not openable"),
        _ => "-"
    };

    /// <summary>Il codice dello stato, per lo sfondo della casella: ha lo stesso nome del pennello.</summary>
    public string StatoCodice => File.Stato.ToString();

    /// <summary>Il commento del catalogo, se ce n'è uno.</summary>
    public string Nota => File.Nota;
    /// <summary>
    /// Null and empty notes both count as no note.
    /// </summary>
    public bool HaNota => !string.IsNullOrEmpty(File.Nota);

    /// <summary>La cartella in cui va messo: lo dicono le regole, non la riga.</summary>
    public string Categoria => Recupero.CategorieRisultati.Di(File);

    /// <summary>
    /// Il gruppo della riga: la sua categoria se si può recuperare, altrimenti quello dei file che non si aprono.
    /// </summary>
    public string Gruppo => SiPuoRecuperare ? Categoria : "non-si-aprono";

    /// <summary>Se c'è almeno una data: serve a decidere se farle vedere o no.</summary>
    public bool HaData => File.DataEliminazione.HasValue || File.DataModifica.HasValue;

    /// <summary>
    /// Il tipo del file nel linguaggio di chi lo usa: è il titolo del gruppo in cui sta.
    /// </summary>
    public string TipoInParole
    {
        get
        {
            // An empty Italian name means the category has no title, and then the empty text is
            // kept without going through Loc.T.
            var (it, en) = Recupero.CategorieRisultati.Nome(Categoria);
            return it.Length == 0 ? "" : Loc.T(it, en);
        }
    }

    public string Formato => Recupero.TipiFile.Formato(File);

    /// <summary>Formato e dimensione in una frase sola.</summary>
    public string Dettagli => $"{Formato} · {Dimensione}";

    public string IconaTipo => Recupero.CategorieRisultati.Icona(Categoria);

    /// <summary>Il nome dell'icona per l'estensione del file.</summary>
    public string NomePerLIcona => NomePerLIconaDi(File?.Estensione);

    /// <summary>Il nome dell'icona per un'estensione, senza il punto iniziale: vuoto se non c'è estensione.</summary>
    internal static string NomePerLIconaDi(string? estensione)
    {
        // Spaces and every leading dot are removed: " .docx " and "..docx" both give "file.docx";
        // null, blank or "." gives "".
        var pezzo = (estensione ?? "").Trim().TrimStart('.');
        return pezzo.Length == 0 ? "" : "file." + pezzo;
    }

    /// <summary>
    /// Compares against the same internal key that GruppoRisultati.DiSistema uses, so the two
    /// strings must stay equal.
    /// </summary>
    public bool DiSistema => Categoria == "sistema";

    public string StatoParole => File.Stato switch
    {
        Recupero.StatoRecupero.Recuperabile => Loc.T("Recuperabile", "Recoverable"),
        Recupero.StatoRecupero.Parziale => Loc.T("Danneggiato", "Damaged"),
        Recupero.StatoRecupero.Sovrascritto => Loc.T("Non c’è più", "Gone"),
        Recupero.StatoRecupero.Danneggiato => Loc.T("Danneggiato", "Damaged"),
        _ => Loc.T("Non noto", "Unknown")
    };

    /// <summary>Il significato del bollino, a parole.</summary>
    public string StatoSpiegato => File.Stato switch
    {
        Recupero.StatoRecupero.Recuperabile => Loc.T("Il file è ancora tutto lì sul disco e nessuno ci ha scritto sopra.", "The file is still all there on the disk and nobody has written over it."),
        Recupero.StatoRecupero.Parziale => Loc.T("Una parte del file c’è ancora, il resto è stato sovrascritto da altri file. Quello che resta non basta ad aprirlo, e per questo non si può riportare indietro.", "Part of the file is still there, the rest was overwritten by other files. What is left isn't enough to open it, and that's why it can't be brought back."),
        Recupero.StatoRecupero.Danneggiato => Loc.T("Il file c’è, ma quello che è rimasto non è più leggibile: aprendolo non si vedrebbe niente. Per questo non si può riportare indietro.", "The file is there, but what is left is no longer readable: opening it would show nothing. That's why it can't be brought back."),
        Recupero.StatoRecupero.Sovrascritto => Loc.T("Di questo file è rimasto solo il nome. Al suo posto il computer ha già scritto altro, e quello che c’era prima non si riprende più.", "Only the name of this file is left. The computer has already written something else in its place, and what was there before can't be brought back."),
        _ => Loc.T("Non è stato possibile capire se il file è ancora tutto al suo posto.", "It wasn't possible to tell whether the file is still all in place.")
    };

    /// <summary>
    /// Se si può riportarlo indietro per davvero: un file sovrascritto, parziale, danneggiato
    /// o illeggibile non si aprirebbe comunque, e recuperarlo non servirebbe a niente.
    /// </summary>
    public bool SiPuoRecuperare =>
        File.Stato != Recupero.StatoRecupero.Sovrascritto &&
            File.Stato != Recupero.StatoRecupero.Parziale &&
            File.Stato != Recupero.StatoRecupero.Danneggiato &&
            File.Integrita != Recupero.IntegritaFile.Illeggibile;

    /// <summary>Il motivo per cui non si può recuperare, vuoto se si può.</summary>
    public string PercheNonSiPuoRecuperare =>
        File.Stato == Recupero.StatoRecupero.Sovrascritto
            ? Loc.T("I dati non ci sono più: resta solo il nome.", "The data is gone: only the name is left.")
            : File.Stato == Recupero.StatoRecupero.Danneggiato
                ? Loc.T("Il file è danneggiato e non si aprirebbe: recuperarlo non servirebbe a niente.", "The file is damaged and wouldn't open: recovering it would be pointless.")
            : File.Stato == Recupero.StatoRecupero.Parziale
                ? Loc.T("Di questo file manca un pezzo: quello che resta non basta ad aprirlo.", "A piece of this file is missing: what is left isn't enough to open it.")
            : File.Integrita == Recupero.IntegritaFile.Illeggibile
                ? Loc.T("Quello che resta non è un file di questo tipo: recuperarlo darebbe un file che non si apre.", "What is left isn't a file of this type: recovering it would give a file that doesn't open.")
            : "";

    /// <summary>
    /// True exactly when SiPuoRecuperare is false, because every case that makes it false has its
    /// own text.
    /// </summary>
    public bool HaPercheNonSiPuo => PercheNonSiPuoRecuperare.Length > 0;

    /// <summary>
    /// Il livello nella riga, con lo stesso nome dei pennelli che stanno nello stile.
    /// </summary>
    public string LivelloStato =>
        SiPuoRecuperare ? "ok" :
        File.Stato == Recupero.StatoRecupero.Sovrascritto ? "nd" :
        "da-sistemare";

    /// <summary>Un file che non si recupera si vede più spento.</summary>
    public double OpacitaRiga => SiPuoRecuperare ? 1 : 0.6;

    /// <summary>Il nome della casella per Controlli: "Scegli Documento.docx", o il motivo per cui non si può.</summary>
    public string NomeDellaCasella => SiPuoRecuperare
        ? Loc.T("Scegli {0}", "Choose {0}", Nome)
        : $"{Nome}: {PercheNonSiPuoRecuperare}";

    /// <summary>Sta con la data: dice se è quella della cancellazione o della modifica.</summary>
    public string EtichettaData => File.DataEliminazione.HasValue
        ? Loc.T("Cancellato", "Deleted")
        : Loc.T("Modificato", "Modified");

    /// <summary>Da dove viene il file, per esteso.</summary>
    public string DoveEsteso => Recupero.OrigineDelFile.PerEsteso(File);

    /// <summary>Il dove in breve.</summary>
    public string Dove => Recupero.OrigineDelFile.InBreve(File);
}
