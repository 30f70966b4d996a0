using System.ComponentModel;
using System.Windows.Media;
using BraleTra.Cervello;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.ViewModels;

/// <summary>Un numero (icona + valore + etichetta) per la schermata del Resoconto.</summary>
public sealed class NumeroFirma
{
    /// <summary>
    /// Reader text joins value and label and, when a level is set, appends its word after a comma,
    /// e.g. "12 errors, " plus the level word.
    /// </summary>
    public string NomePerLettore => (Valore + " " + Etichetta).Trim() + (Livello.Length > 0 ? ", " + Services.ParoleDegliStati.ParolaInFrase(Livello) : "");
    public string Valore { get; set; } = "";
    public string Etichetta { get; set; } = "";

    /// <summary>Simbolo dell'icona monocromatica (WPF-UI).</summary>
    public string Icona { get; set; } = "Info24";
    /// <summary>"verde" / "giallo" / "rosso" / vuoto = nessuna evidenza.</summary>
    public string Livello { get; set; } = "";
    /// <summary>Schermata a cui porta un clic su questo numero.</summary>
    public Type? Pagina { get; set; }
}

/// <summary>Una voce del pannello acceso/spento del Resoconto: testo + stato (o riga d'intestazione).</summary>
public sealed class VoceElenco
{
    public string Testo { get; set; } = "";
    /// <summary>Funzione attiva.</summary>
    public bool EAcceso { get; set; }
    /// <summary>Funzione spenta.</summary>
    public bool ESpento { get; set; }
    /// <summary>Riga d'intestazione di un gruppo.</summary>
    public bool EIntestazione { get; set; }
    /// <summary>Voce neutra: né accesa né spenta, né intestazione.</summary>
    public bool ENeutro => !EAcceso && !ESpento && !EIntestazione;
}

/// <summary>Una scelta proposta (domanda a scelta multipla, §60): etichetta corta in alto, risposta sotto.</summary>
public sealed class SceltaRisposta
{
    public string Etichetta { get; set; } = "";
    public string Frase { get; set; } = "";

    /// <summary>Dalle chiavi restituite dal cervello: al massimo tre scelte, ognuna col suo ordinale; meno di due, nessuna.</summary>
    public static List<SceltaRisposta> Da(string[]? chiavi)
    {
        // Blank keys and keys without a description are skipped, so the ordinal follows accepted
        // choices, not positions in the input.
        var doveva = new List<SceltaRisposta>();
        if (chiavi == null) return doveva;
        foreach (var c in chiavi)
        {
            // Once three choices exist the loop keeps going but adds nothing more, which keeps the
            // ordinal index within the three-entry tables.
            if (string.IsNullOrWhiteSpace(c) || doveva.Count >= 3) continue;
            var nome = Cervello.Voce.Descrizione(c);
            if (string.IsNullOrWhiteSpace(nome)) continue;
            // Only the first character is uppercased; it assumes the description is not empty,
            // which the check above guarantees.
            doveva.Add(new SceltaRisposta { Etichetta = char.ToUpperInvariant(nome[0]) + nome[1..], Frase = Loc.T(Ordinali[doveva.Count], OrdinaliEn[doveva.Count]) });
        }
        // A single choice is never offered: fewer than two yields an empty list.
        return doveva.Count >= 2 ? doveva : new List<SceltaRisposta>();
    }

    /// <summary>
    /// Both tables must stay parallel and hold at least three entries, matching the cap above.
    /// </summary>
    private static readonly string[] Ordinali = ["la prima", "la seconda", "la terza"];
    private static readonly string[] OrdinaliEn = ["the first", "the second", "the third"];
}

/// <summary>Una riga della conversazione. Notifica i suoi cambiamenti così lo schermo si aggiorna da solo.</summary>
public sealed class RigaConversazione : INotifyPropertyChanged
{
    public string Testo { get; set; } = "";
    private string _testoVisibile = "";
    private bool _staScrivendo;
    private int _svelato;

    public bool EDomanda { get; set; }

    public string TestoVisibile
    {
        get => _testoVisibile;
        private set { _testoVisibile = value; Cambiato(nameof(TestoVisibile)); }
    }

    /// <summary>Aggiunge «Sì.»/«No.» alla domanda, una volta sola, e la mostra subito intera.</summary>
    public void Risposta(bool si)
    {
        // Trailing spaces are trimmed before the check, so answering twice with the same word does
        // not append it again.
        var baseT = Testo.TrimEnd();
        var segno = si ? Loc.T("Sì.", "Yes.") : Loc.T("No.", "No.");
        // Only the same word is detected; answering "Yes" then "No" appends both.
        if (baseT.EndsWith(segno, StringComparison.Ordinal)) return;
        Testo = baseT + " " + segno;
        TestoVisibile = Testo;
        Cambiato(nameof(Testo));
    }

    public bool StaScrivendo
    {
        get => _staScrivendo;
        private set { _staScrivendo = value; Cambiato(nameof(StaScrivendo)); }
    }

    /// <summary>Di colpo tutto il testo: niente animazione.</summary>
    public void Digita()
    {
        TestoVisibile = Testo ?? "";
        // The reveal counter is kept equal to the shown length in every path that sets the visible
        // text.
        _svelato = TestoVisibile.Length;
        StaScrivendo = false;
    }

    /// <summary>Arrivo di un altro tratto (§59): si accoda al testo già mostrato.</summary>
    public void Accoda(string? pezzo)
    {
        if (string.IsNullOrEmpty(pezzo)) return;
        // Both the full text and the visible text grow by the same piece, so they stay in step
        // while streaming.
        Testo += pezzo;
        TestoVisibile += pezzo;
        _svelato = TestoVisibile.Length;
        // While pieces arrive the row counts as still writing; Finisci or Digita turns this off.
        StaScrivendo = true;
    }

    /// <summary>Finito: il testo resta, il cursore si spegne.</summary>
    public void Finisci()
    {
        TestoVisibile = Testo ?? "";
        _svelato = TestoVisibile.Length;
        StaScrivendo = false;
    }

    /// <summary>La nota di chiusura solo se aggiunge dati: un numero o un testo che la frase non contiene già.</summary>
    public bool MostraFatto => AggiungeQualcosa(Fatto, Testo);

    private static List<string> Numeri(string? s)
    {
        var r = new List<string>();
        if (string.IsNullOrEmpty(s)) return r;
        // Numbers with separators count as one, e.g. "1.250,5" is a single match; comparison is on
        // the exact string.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(s, @"\d+(?:[.,]\d+)*"))
            r.Add(m.Value);
        return r;
    }

    private static bool AggiungeQualcosa(string? nota, string? frase)
    {
        // An empty note never adds anything.
        if (string.IsNullOrWhiteSpace(nota)) return false;
        // A note against an empty sentence always adds something.
        if (string.IsNullOrWhiteSpace(frase)) return true;
        var numeri = Numeri(nota);
        // Without numbers, the note adds something only if its trimmed text is not already in the
        // sentence, ignoring case.
        if (numeri.Count == 0) return frase.IndexOf(nota.Trim(), StringComparison.OrdinalIgnoreCase) < 0;
        var presenti = Numeri(frase);
        // With numbers, one number missing from the sentence is enough; e.g. note "3 files"
        // against "2 files found" shows.
        foreach (var n in numeri) if (!presenti.Contains(n)) return true;
        return false;
    }

    /// <summary>«Perché lo sai»: la prova si apre su richiesta, solo sulle risposte che ne hanno una.</summary>
    private bool _percheAperto;
    public bool PercheAperto
    {
        get => _percheAperto;
        // The link visibility depends on this flag, so both are notified.
        set { _percheAperto = value; Cambiato(nameof(PercheAperto)); Cambiato(nameof(MostraLinkPerche)); }
    }
    public bool MostraLinkPerche => Perche.Length > 0 && !PercheAperto;

    /// <summary>Ci sono scelte proposte (§60).</summary>
    public bool HaScelte => Scelte != null && Scelte.Count > 0;

    /// <summary>I modi suggeriti si vedono finché non se ne sceglie uno, e non quando prendono il posto di un pulsante già usato.</summary>
    public bool HaModi => Modi != null && Modi.Count > 0 && !(ModiAlPostoDelPulsante && AzioneFatta) && !ModoScelto;

    /// <summary>La reazione in sospeso su questa riga.</summary>
    public BraleTra.Cervello.Reazione? InSospeso { get; set; }

    private bool _modoScelto;
    /// <summary>Il modo è stato scelto: i pulsanti dei modi scompaiono.</summary>
    public bool ModoScelto
    {
        get => _modoScelto;
        // Choosing a mode hides the mode buttons, so HaModi is notified too.
        set { _modoScelto = value; Cambiato(nameof(ModoScelto)); Cambiato(nameof(HaModi)); }
    }

    /// <summary>I modi stanno al posto del pulsante dell'azione (§57: un solo pulsante).</summary>
    public bool ModiAlPostoDelPulsante { get; set; }

    /// <summary>Il chiarimento del termine tecnico: la frase che lo spiega, da aprire su richiesta.</summary>
    public bool HaGuida => !string.IsNullOrEmpty(FraseDellaGuida);
    public string FraseDellaGuida { get; set; } = "";
    public string EtichettaDellaGuida { get; set; } = BraleTra.Cervello.GuideDellePagine.TitoloDellaGuida(false);

    /// <summary>Le righe sotto il messaggio (§55).</summary>
    public bool HaElenco => Voci != null && Voci.Count > 0;
    public List<VoceElenco> Voci { get; set; } = new();

    /// <summary>La schermata a cui la risposta rimanda.</summary>
    public Type? AzionePage { get; set; }

    /// <summary>Area ereditata da un'altra bolla del gruppo: un seguito prende quella del risultato a cui si attacca.</summary>
    public string AreaEreditata { get; set; } = "";
    /// <summary>
    /// An inherited area wins over the one derived from the target page, so a follow-up keeps its
    /// result's area.
    /// </summary>
    public string AreaToken => AreaEreditata.Length > 0 ? AreaEreditata : AreaDellaRisposta.Token(AzionePage);
    public string AreaEtichetta => AreaDellaRisposta.Etichetta(AreaToken);
    public Brush AreaTinta => AreaDellaRisposta.Tinta(AreaToken);
    public Brush AreaVivo => AreaDellaRisposta.Vivo(AreaToken);
    public bool ESaluto { get; set; }
    /// <summary>Il saluto non ha etichetta d'area.</summary>
    public bool MostraEtichettaArea => !EDomanda && !ESaluto && !ETappa && AreaEtichetta.Length > 0;

    /// <summary>Il saluto e la domanda non hanno fascia; gli altri messaggi sì (§53).</summary>
    public bool MostraFasciaArea => !EDomanda && !ESaluto;

    private bool _nuova;
    /// <summary>Arrivata adesso.</summary>
    public bool Nuova { get => _nuova; set { _nuova = value; Cambiato(nameof(Nuova)); } }

    /// <summary>Per gli annullamenti: quale voce del registro diventa «annullata».</summary>
    public VoceRegistro? DaAnnullare { get => _daAnnullare; set { _daAnnullare = value; Cambiato(nameof(DaAnnullare)); } }
    private VoceRegistro? _daAnnullare;

    public string Operazione { get; set; } = "";
    /// <summary>
    /// Any non-empty operation name puts the row in a group.
    /// </summary>
    public bool InGruppo => Operazione.Length > 0;

    /// <summary>Il gruppo si apre qui.</summary>
    public bool PrimaDelGruppo { get => _primaDelGruppo; set { _primaDelGruppo = value; Cambiato(nameof(PrimaDelGruppo)); Cambiato(nameof(ETappa)); Cambiato(nameof(MostraTestata)); Cambiato(nameof(MostraSegno)); } }
    private bool _primaDelGruppo;
    /// <summary>L'ultima bolla del gruppo.</summary>
    public bool UltimaDelGruppo { get => _ultimaDelGruppo; set { _ultimaDelGruppo = value; Cambiato(nameof(UltimaDelGruppo)); Cambiato(nameof(AttaccataASotto)); } }
    private bool _ultimaDelGruppo;

    /// <summary>
    /// Every grouped bubble after the first is a step.
    /// </summary>
    public bool ETappa => InGruppo && !PrimaDelGruppo;
    /// <summary>La testata solo alla prima bolla: le tappe successive no.</summary>
    public bool MostraTestata => !EDomanda && !ESaluto && !ETappa;
    /// <summary>Il passo continua subito sotto (non è l'ultima bolla del gruppo).</summary>
    public bool AttaccataASotto => InGruppo && !UltimaDelGruppo;

    /// <summary>Il passo eseguibile (§24).</summary>
    public Consegna? Consegna { get; set; }
    public bool StoriaCorta { get; set; }

    public List<string> Piano { get; set; } = new();

    /// <summary>L'azione che il pulsante propone.</summary>
    public string SkillOfferta { get; set; } = "";
    public string FraseOfferta { get; set; } = "";
    public bool HaAzione => SkillOfferta.Length > 0;

    private bool _azioneFatta;
    /// <summary>Eseguito da questa bolla: niente secondo clic.</summary>
    public bool AzioneFatta
    {
        get => _azioneFatta;
        // Doing the action hides the action button and also hides modes that replaced it.
        set { _azioneFatta = value; Cambiato(nameof(AzioneFatta)); Cambiato(nameof(MostraPulsanteAzione)); Cambiato(nameof(HaModi)); }
    }

    /// <summary>Il pulsante si vede solo se l'azione è offerta, non ancora fatta e non sostituita dai modi.</summary>
    public bool MostraPulsanteAzione => HaAzione && !AzioneFatta && !ModiAlPostoDelPulsante;

    private bool _azioneInCorso;
    /// <summary>L'esecuzione è partita: il pulsante dice «In corso…».</summary>
    public bool AzioneInCorso
    {
        get => _azioneInCorso;
        set { _azioneInCorso = value; Cambiato(nameof(AzioneInCorso)); Cambiato(nameof(AzioneEsegueLabelOra)); }
    }
    public string AzioneEsegueLabelOra => AzioneInCorso ? Loc.T("In corso…", "In progress…") : AzioneEsegueLabel;
    public string AzioneLabel { get; set; } = "";
    public string AzioneEsegueLabel { get; set; } = "";
    public string AzioneEsegueIcona { get; set; } = "Play24";
    public string AzioneSchermata { get; set; } = "";
    public bool ERisultato { get; set; }
    public bool ConfermaReversibile { get; set; }
    public string Icona { get; set; } = "Chat24";

    /// <summary>L'azione che chiede conferma.</summary>
    public string SkillDaConfermare { get; set; } = "";
    public string PuntiDellaConferma { get; set; } = "";

    /// <summary>Il pulsante di conferma.</summary>
    public string ConfermaLabel { get; set; } = "";
    public bool ConfermaCancella { get; set; }

    /// <summary>
    /// Only a deleting confirmation that is not reversible is treated as irreversible.
    /// </summary>
    public bool ConfermaIrreversibile => ConfermaCancella && !ConfermaReversibile;
    public string ConfermaAvviso { get; set; } = "";
    public string ConfermaIcona { get; set; } = "Broom24";

    /// <summary>
    /// A confirmation starts open; closing it without a decision marks it expired.
    /// </summary>
    private bool _confermaAperta = true;
    public bool AltreAperte { get => _altreAperte; set { _altreAperte = value; Cambiato(nameof(AltreAperte)); Cambiato(nameof(MostraPulsanteAltre)); } }
    private bool _altreAperte;
    /// <summary>
    /// Expiry depends on both open and decided, so each setter raises ConfermaScaduta.
    /// </summary>
    public bool ConfermaAperta { get => _confermaAperta; set { _confermaAperta = value; Cambiato(nameof(ConfermaAperta)); Cambiato(nameof(MostraConferma)); Cambiato(nameof(ConfermaScaduta)); } }
    public bool MostraConferma => SkillDaConfermare.Length > 0 && ConfermaAperta;
    public bool EConferma => SkillDaConfermare.Length > 0;

    private bool _confermaDecisa;
    public bool ConfermaDecisa { get => _confermaDecisa; set { _confermaDecisa = value; Cambiato(nameof(ConfermaDecisa)); Cambiato(nameof(ConfermaScaduta)); } }
    /// <summary>La conferma si è chiusa senza una decisione.</summary>
    public bool ConfermaScaduta => SkillDaConfermare.Length > 0 && !ConfermaAperta && !ConfermaDecisa;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Cambiato(string nome) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));

    private bool _confermaInCorso;
    public bool ConfermaInCorso
    {
        get => _confermaInCorso;
        set { _confermaInCorso = value; Cambiato(nameof(ConfermaInCorso)); Cambiato(nameof(ConfermaLabelOra)); }
    }
    public string ConfermaLabelOra => ConfermaInCorso ? Loc.T("In corso…", "In progress…") : ConfermaLabel;

    public DateTime Ora { get; set; } = DateTime.Now;
    /// <summary>
    /// Time is formatted with the app's date culture, hours and minutes only.
    /// </summary>
    public string OraTesto => Ora.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate);
    public bool ERisposta => !EDomanda;
    public bool MostraSegno => ERisposta && !ETappa; // la risposta ha il segno; la domanda no; le tappe successive nemmeno (§55)

    public int Turno { get; set; }

    public string Fatto { get; set; } = "";
    public string Dettaglio { get; set; } = "";
    public string Perche { get; set; } = "";
    public List<double> Serie { get; set; } = new();
    public string Verso { get; set; } = "";

    /// <summary>I modi che l'app suggerisce.</summary>
    public List<ModoProposto> Modi { get; set; } = new();

    /// <summary>Le scelte proposte (§60).</summary>
    public List<SceltaRisposta> Scelte { get; set; } = new();

    /// <summary>Le altre cose (§56), aperte dal pulsante «vedi anche…».</summary>
    public List<SchedaDiagnosi> Altre { get; set; } = new();
    /// <summary>
    /// One other item gets a singular label; more get a count, e.g. "See the other 3".
    /// </summary>
    public string EtichettaAltre => Altre is { Count: > 0 }
        ? (Altre.Count == 1 ? Loc.T("Vedi anche l'altra cosa", "See the other thing too")
                            : Loc.T("Vedi le altre {0}", "See the other {0}", Altre.Count))
        : "";
    public bool HaAltre => Altre != null && Altre.Count > 0;
    public bool MostraPulsanteAltre => HaAltre && !AltreAperte;

    /// <summary>Parte di una risposta divisa (§59): «2 di 3».</summary>
    private int _parteNumero;
    /// <summary>
    /// Setting the same value raises nothing; otherwise the label and its visibility are refreshed
    /// as well.
    /// </summary>
    public int ParteNumero { get => _parteNumero; set { if (_parteNumero == value) return; _parteNumero = value; Cambiato(nameof(ParteNumero)); Cambiato(nameof(EtichettaParte)); Cambiato(nameof(MostraParte)); } }
    private int _parteTotale;
    public int ParteTotale { get => _parteTotale; set { if (_parteTotale == value) return; _parteTotale = value; Cambiato(nameof(ParteTotale)); Cambiato(nameof(EtichettaParte)); Cambiato(nameof(MostraParte)); } }
    public string EtichettaParte => MostraParte ? ParteNumero + " " + Loc.T("di", "of") + " " + ParteTotale : "";
    /// <summary>
    /// The "2 of 3" label appears only for a split answer with more than one part and a part number
    /// set.
    /// </summary>
    public bool MostraParte => ParteTotale > 1 && ParteNumero > 0;

    public string DomandaInSospeso { get; set; } = "";
}
