using System.ComponentModel;

namespace BraleTra.Services;

/// <summary>Una riga dell'elenco "cosa ho trovato e come l'ho curato" nel Centro di Protezione (ADR-0118).</summary>
public sealed class VoceControllo : INotifyPropertyChanged
{
    public string Area { get; set; } = "";
    public string Titolo { get; set; } = "";
    public string Esito { get; set; } = "";
    public string Perche { get; set; } = "";
    public string Azione { get; set; } = "";

    private string _gravita = "ok";

    /// <summary>"ok" / "attenzione" / "verifica" — la gravità del controllo; "ok" quando l'esito è solo informativo.</summary>
    public string Gravita
    {
        // An informational row always reads as "ok", while the measured severity stays available
        // in GravitaMisurata.
        get => Informativa ? "ok" : _gravita;
        // Null becomes "ok".
        set => _gravita = value ?? "ok";
    }

    public string GravitaMisurata => _gravita;

    /// <summary>Un esito non-ok su cui non c'è nulla da fare: segnato come solo da sapere, oppure senza azione,
    /// destinazione né risoluzione (ADR-0118 dopo la revisione). Un colore che avvisa di qualcosa che l'utente
    /// non può fare addestra a non guardare.</summary>
    public bool Informativa => _gravita != "ok" && (SoloDaSapere || (Azione.Length == 0 && Destinazione is null && Risoluzione.Length == 0));

    /// <summary>Un esito che va solo saputo: non c'è niente da fare (ADR-0128).</summary>
    public bool SoloDaSapere { get; set; }

    /// <summary>Il livello della riga (ADR-0135): «informazione» per ciò che va solo saputo, «da-sistemare» per
    /// attenzione, «da-guardare» per verifica, altrimenti «ok».</summary>
    public string Livello => Informativa ? "informazione" : Gravita switch { "attenzione" => "da-sistemare", "verifica" => "da-guardare", _ => "ok" };

    /// <summary>Il disegno accanto al nome, diverso per ogni livello, così i livelli non si distinguono soltanto
    /// per il colore (ADR-0143).</summary>
    public string IconaStato => Informativa ? "Info24" : Gravita switch { "attenzione" => "ErrorCircle24", "verifica" => "Warning24", _ => "CheckmarkCircle24" };

    /// <summary>L'area con la prima lettera maiuscola.</summary>
    public string AreaLeggibile => Area.Length > 0 ? Area[..1].ToUpperInvariant() + Area[1..] : "";

    /// <summary>Dove porta il tasto della riga: la pagina responsabile dell'area (ADR-0118 dopo la revisione).</summary>
    public Type? Destinazione { get; set; }

    private string _etichettaRisolvi = "";

    /// <summary>La risoluzione proposta per la riga; senza di essa, senza azione né destinazione, la riga resta
    /// informativa.</summary>
    public string Risoluzione { get; set; } = "";

    /// <summary>L'etichetta del tasto in chiaro: una diagnosi che propone un aggiornamento dice <i>Installa
    /// aggiornamenti</i>, non <i>Apri Windows Update</i>. Vuota, la riga non ha tasto.</summary>
    public string EtichettaRisolvi
    {
        get => _etichettaRisolvi;
        // HaUnTasto and NomePerLettore depend on the label, so they are notified too; null is
        // stored as an empty label.
        set { if (_etichettaRisolvi != value) { _etichettaRisolvi = value ?? ""; Cambiata(nameof(EtichettaRisolvi)); Cambiata(nameof(HaUnTasto)); Cambiata(nameof(NomePerLettore)); } }
    }

    /// <summary>La riga come la legge un lettore di schermo: l'etichetta del tasto (o l'azione) e l'esito.</summary>
    public string NomePerLettore => (_etichettaRisolvi.Length > 0 ? _etichettaRisolvi : Azione) + ": " + Esito;

    /// <summary>La domanda con cui l'assistente parte dalla riga premuta, nelle due lingue.</summary>
    public string DomandaPerLAssistente => BraleTra.Helpers.Loc.T(
        "Cosa mi dici di “{0}”?",
        "What can you tell me about “{0}”?",
        Titolo);

    private bool _inLavorazione;
    /// <summary>Mentre il comando della riga è in corso: la riga mostra l'attesa e il tasto si spegne (ADR-0118).</summary>
    public bool InLavorazione
    {
        get => _inLavorazione;
        set { if (_inLavorazione != value) { _inLavorazione = value; Cambiata(nameof(InLavorazione)); Cambiata(nameof(HaUnTasto)); } }
    }

    /// <summary>La cura ha lasciato un esito da mostrare sulla riga (ADR-0131).</summary>
    public bool HaUnEsito => _esitoCura.Length > 0;

    /// <summary>C'è un tasto da premere: un'etichetta, nessun comando in corso, e nessuna cura già riuscita con un esito.</summary>
    public bool HaUnTasto => _etichettaRisolvi.Length > 0 && !_inLavorazione && (!_riuscita || _esitoCura.Length == 0);

    private string _esitoCura = "";
    /// <summary>L'esito del tasto «Risolvi», già tradotto.</summary>
    public string EsitoCura
    {
        get => _esitoCura;
        set
        {
            if (_esitoCura == value) return;
            // Null is stored as empty, which leaves the row with no outcome to show.
            _esitoCura = value ?? "";
            Cambiata(nameof(EsitoCura));
            Cambiata(nameof(HaUnEsito));
            Cambiata(nameof(HaUnTasto));
        }
    }

    private bool _riuscita;
    /// <summary>La cura è riuscita: con un esito da mostrare, la riga non ha più il tasto.</summary>
    public bool Riuscita
    {
        get => _riuscita;
        set { if (_riuscita != value) { _riuscita = value; Cambiata(nameof(Riuscita)); Cambiata(nameof(HaUnTasto)); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised on the calling thread; setters only raise it when the value actually changes.
    /// </summary>
    private void Cambiata(string nome) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
}
