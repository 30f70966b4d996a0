using System;
using System.ComponentModel;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Un gruppo di errori uguali nel registro di Windows, già riordinato.
/// Implementa INotifyPropertyChanged: quando il Consulente gli mette
/// sopra il nome, la spiegazione e il tasto, la schermata se ne accorge
/// da sé e il Lettore annuncia i cambiamenti.
///
/// ATTENZIONE: qui non va messa la LOGICA di analisi — la traduzione del
/// codice tecnico in un nome italiano, i consigli, l'ordine delle cose
/// da sistemare li fa il Consulente. Qui ci sono solo i DATI del gruppo.
/// </summary>
public sealed class GruppoErrori : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private void Cambiata(string nome)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));

    /// <summary>L'icona dell'errore, scelta dall'origine e dal servizio.</summary>
    public string IconaCategoria => IconaDellOrigine(Source, Servizio);

    public static string IconaDellOrigine(string origine, string servizio)
    {
        // A null origin becomes empty, which matches no list and falls through to the desktop
        // icon.
        var o = (origine ?? "").ToLowerInvariant();
        // Any event with a service name gets the settings icon before the origin is checked, so a
        // disk or network source with a service still shows as a service.
        if (!string.IsNullOrWhiteSpace(servizio) || o.Contains("service control manager"))
            return "Settings24";
        // The lists are tried in order and the first substring match wins; a source containing
        // both "disk" and "network" shows the disk icon.
        string[] disco = { "disk", "ntfs", "volmgr", "volsnap", "storahci", "stornvme", "chkdsk" };
        foreach (var p in disco) if (o.Contains(p)) return "HardDrive20";
        string[] rete = { "dns", "tcpip", "dhcp", "wlan", "netbt", "network", "ndis" };
        foreach (var p in rete) if (o.Contains(p)) return "Globe24";
        string[] mod = { "update", "servicing", "wusa" };
        foreach (var p in mod) if (o.Contains(p)) return "ArrowSync24";
        string[] ps = { "application error", "application hang", "applicazion", ".exe", "side" };
        foreach (var p in ps) if (o.Contains(p)) return "Apps24";
        return "Desktop24";
    }

    public string Source { get; set; } = "";
    public int EventId { get; set; }

    /// <summary>Il giudizio sull'errore: "attenzione", "verifica" o
    /// "verificare", "info".</summary>
    public string Assessment { get; set; } = "";

    /// <summary>Lo stesso giudizio già tradotto per chi guarda, perché il
    /// Lettore e l'ingrandimento lo leggano già tradotto. Però quando il
    /// problema risulta sistemato non conta il giudizio dell'evento: va
    /// mostrato come "Sistemato", e al Lettore va detto così.</summary>
    private string _assessmentLabel = "";
    public string AssessmentLabel
    {
        // While fixed and not recurring the label reads "Fixed" whatever the stored value; the
        // stored label comes back untouched as soon as Ricaduta turns true.
        get => SistematoDavvero ? BraleTra.Helpers.Loc.T("Sistemato", "Fixed") : _assessmentLabel;
        set => _assessmentLabel = value ?? "";
    }

    /// <summary>Il problema risulta sistemato E nessun evento nuovo ha
    /// riaperto la storia.</summary>
    public bool SistematoDavvero => _sistemato && !_ricaduta;
    public int Volte { get; set; }
    public double BarraPixel { get; set; }

    /// <summary>Il titolo già pronto da mostrare — calcolarlo in XAML è
    /// più difficile che farlo qui.</summary>
    public string TitoloRiga
        => $"{Source}  (evento {EventId})" + (Servizio.Length > 0 ? $": {Servizio}" : "");

    public string VolteText => Volte.ToString();

    /// <summary>Il nome in parole semplici per l'Utente.</summary>
    public string NomeLeggibile
        => NomiDegliErrori.Nome(Source) + (Servizio.Length > 0 ? $": {Servizio}" : "") + Distinzione;
    public string DettagliTecnici
        => Loc.T("Sorgente: {0} · Evento {1}", "Source: {0} · Event {1}", Source, EventId)
           + (NomeServizio.Length > 0 ? " · " + Loc.T("Servizio: {0}", "Service: {0}", NomeServizio) : "");

    /// <summary>Come sta il problema, in una parola sola, perché quella
    /// stessa parola valga per il colore in fondo alla voce e per chi
    /// ascolta il Lettore — "da-sistemare", "da-guardare", "informazione"
    /// oppure "ok". Quando la voce è sistemata risponde "ok" a prescindere
    /// dal giudizio originale, per la ragione spiegata in AssessmentLabel.</summary>
    public string Livello => SistematoDavvero ? "ok" : Assessment switch
    {
        "attenzione" => "da-sistemare",
        "verifica" or "verificare" => "da-guardare",
        "info" => "informazione",
        _ => "ok",
    };

    /// <summary>La chiave di StatoErroriService per questo gruppo.</summary>
    public string Chiave => StatoErroriService.Chiave(Source, EventId, Servizio, Programma);

    /// <summary>Segnato come urgente.</summary>
    public bool Urgente { get; set; }

    /// <summary>Segnato come da ignorare.</summary>
    public bool Ignorato { get; set; }

    /// <summary>Problema serio che va curato con cura.</summary>
    public bool SerioConCura { get; set; }

    private string _etichettaRisolvi = "";
    public string EtichettaRisolvi
    {
        get => _etichettaRisolvi;
        set
        {
            // HaUnTasto and NomePerLettore are computed from this field, so they are raised here
            // too, otherwise the screen and the screen reader keep the old button text.
            if (_etichettaRisolvi != value) { _etichettaRisolvi = value ?? ""; Cambiata(nameof(EtichettaRisolvi)); Cambiata(nameof(HaUnTasto));
                Cambiata(nameof(NomePerLettore)); }
        }
    }

    /// <summary>Il nome della voce per il Lettore, col tasto in testa:
    /// così chi ascolta sa subito cosa può premere invece di doverlo
    /// ricostruire ogni volta dalla descrizione e dal tag.</summary>
    public string NomePerLettore => _etichettaRisolvi + ": " + NomeLeggibile;
    /// <summary>I nomi per il Lettore dei tasti di ogni voce.</summary>
    public string NomeUrgente => Loc.T("Segna urgente: {0}", "Mark urgent: {0}", NomeLeggibile);
    /// <summary>
    /// These names are read once from NomeLeggibile and raise no change, so a later change to the
    /// name or Distinzione does not reach the screen reader through them.
    /// </summary>
    public string NomeChiedi => Loc.T("Chiedi spiegazioni su: {0}", "Ask about: {0}", NomeLeggibile);
    public string NomeDaParte => Loc.T("Metti da parte: {0}", "Set aside: {0}", NomeLeggibile);
    public string NomeRimetti => Loc.T("Rimetti in lista: {0}", "Bring back: {0}", NomeLeggibile);
    public string NomeDettagli => Loc.T("Dettagli tecnici: {0}", "Technical details: {0}", NomeLeggibile);

    private bool _inLavorazione;
    public bool InLavorazione
    {
        get => _inLavorazione;
        // While a fix runs the button is hidden, so HaUnTasto is raised with it.
        set { if (_inLavorazione != value) { _inLavorazione = value; Cambiata(nameof(InLavorazione)); Cambiata(nameof(HaUnTasto)); } }
    }

    private string _esito = "";
    public string Esito
    {
        get => _esito;
        // HaUnEsito depends on this text and HaUnTasto hides the button once a successful outcome
        // has text, so both are raised with it.
        set { if (_esito != value) { _esito = value ?? ""; Cambiata(nameof(Esito)); Cambiata(nameof(HaUnEsito)); Cambiata(nameof(HaUnTasto)); } }
    }

    private bool _riuscita;
    public bool Riuscita
    {
        get => _riuscita;
        // Riuscita alone does not hide the button; it needs a non-empty Esito too.
        set { if (_riuscita != value) { _riuscita = value; Cambiata(nameof(Riuscita)); Cambiata(nameof(HaUnTasto)); } }
    }

    public bool HaUnEsito => _esito.Length > 0;

    // Il tasto si dà solo quando c'è davvero qualcosa da premere: se c'è
    // l'esito riuscito si guarda quello e basta.
    public bool HaUnTasto => _etichettaRisolvi.Length > 0 && !_inLavorazione && (!_riuscita || _esito.Length <= 0) && (!_sistemato || _ricaduta);

    /// <summary>Quando l'evento si è verificato l'ultima volta.</summary>
    public DateTime UltimoEvento { get; set; }

    /// <summary>"ieri alle 23:53" / "oggi alle 9:40" — parole comode da
    /// leggere.</summary>
    public string UltimaVolta => QuandoInParole(UltimoEvento, DateTime.Now);

    internal static string QuandoInParole(DateTime quando, DateTime adesso)
    {
        // An unset time gives an empty text instead of a date from year one.
        if (quando == default) return "";
        var ore = quando.ToString(Loc.FormatoData("HH:mm"), BraleTra.Helpers.Loc.CulturaDelleDate);
        // Only calendar days are compared: an event at 23:53 seen at 00:10 counts as "yesterday".
        // A future date gives a negative count and falls into the day/month form, as does anything
        // two or more days old.
        return (adesso.Date - quando.Date).Days switch
        {
            1 => BraleTra.Helpers.Loc.T("ieri alle {0}", "yesterday at {0}", ore),
            0 => BraleTra.Helpers.Loc.T("oggi alle {0}", "today at {0}", ore),
            _ => BraleTra.Helpers.Loc.T("{0:dd/MM} alle {1}", "{0:dd/MM} at {1}", quando, ore),
        };
    }

    private bool _sistemato;
    /// <summary>La causa del problema è stata affrontata.</summary>
    public bool Sistemato
    {
        get => _sistemato;
        // Sistemato feeds HaUnTasto, TestoStato, HaUnoStato, SistematoDavvero, Livello and
        // AssessmentLabel; all of them must be raised or the row shows a stale state.
        set { if (_sistemato != value) { _sistemato = value; Cambiata(nameof(Sistemato)); Cambiata(nameof(HaUnTasto)); Cambiata(nameof(TestoStato)); Cambiata(nameof(HaUnoStato)); CambiatoIlLivello(); } }
    }

    private bool _ricaduta;
    /// <summary>Torna anche dopo la riparazione: l'aggiustamento non è
    /// bastato.</summary>
    public bool Ricaduta
    {
        get => _ricaduta;
        // Same set of notifications as Sistemato, since a recurrence reopens the item and brings
        // back the button and the original level.
        set { if (_ricaduta != value) { _ricaduta = value; Cambiata(nameof(Ricaduta)); Cambiata(nameof(HaUnTasto)); Cambiata(nameof(TestoStato)); Cambiata(nameof(HaUnoStato)); CambiatoIlLivello(); } }
    }

    public DateTime SistematoIl { get; set; }

    /// <summary>La frase che dice come sta: sistemato, oppure ripetuto
    /// dopo la riparazione.</summary>
    public string TestoStato => TestoStatoPer(_sistemato, _ricaduta, SistematoIl, DateTime.Now);
    public bool HaUnoStato => TestoStato.Length > 0;

    public static string TestoStatoPer(bool sistemato, bool ricaduta, DateTime sistematoIl, DateTime adesso)
    {
        // Empty text makes HaUnoStato false, hiding the status line when the item is neither fixed
        // nor recurring.
        if (!sistemato && !ricaduta) return "";
        // Same-day fixes show only the time; otherwise day and month are added, e.g. "on 03/05 at
        // 14:20".
        var quando = sistematoIl.Date == adesso.Date
            ? Loc.T("alle {0}", "at {0}", sistematoIl.ToString(Loc.FormatoData("HH:mm"), BraleTra.Helpers.Loc.CulturaDelleDate))
            : Loc.T("il {0} alle {1}", "on {0} at {1}", sistematoIl.ToString(Loc.FormatoData("dd/MM"), BraleTra.Helpers.Loc.CulturaDelleDate), sistematoIl.ToString(Loc.FormatoData("HH:mm"), BraleTra.Helpers.Loc.CulturaDelleDate));
        if (!ricaduta) return Loc.T("Sistemato {0}: la causa è stata affrontata. L'evento resta nel registro eventi di Windows; se si ripete viene segnalato di nuovo.", "Fixed {0}: the cause was dealt with. The event stays in the Windows event log; if it happens again it is reported anew.", quando);
        // Recurrence wins over fixed: with both flags set the recurrence sentence is shown.
        return Loc.T("Si è ripetuto dopo la riparazione {0}: la riparazione non è bastata, va controllato a fondo.", "It happened again after the repair {0}: the repair was not enough, it needs a closer look.", quando);
    }

    /// <summary>"Sistemato" e "Ricaduta" cambiano anche il livello e
    /// l'etichetta della voce: lo si avvisa a chi guarda e a chi ascolta.</summary>
    private void CambiatoIlLivello()
    {
        Cambiata(nameof(SistematoDavvero));
        Cambiata(nameof(Livello));
        Cambiata(nameof(AssessmentLabel));
    }

    public string Reason { get; set; } = "";

    /// <summary>Nome completo (DisplayName) del servizio, se il Consulente
    /// l'ha risolto — spesso più chiaro del codice tecnico.</summary>
    public string NomeServizio { get; set; } = "";

    /// <summary>Il nome del servizio com'è scritto nell'evento.</summary>
    public string Servizio { get; set; } = "";

    /// <summary>Il pezzo aggiunto in fondo al nome leggibile per
    /// distinguere la voce.</summary>
    public string Distinzione { get; set; } = "";

    /// <summary>Il nome del programma coinvolto, quando l'evento lo nomina.</summary>
    public string Programma { get; set; } = "";

    /// <summary>Cosa consiglia di fare per questa specifica voce.</summary>
    public string CosaFare { get; set; } = "";

    /// <summary>Come si risolve il problema.</summary>
    public string Risoluzione { get; set; } = "";
}
