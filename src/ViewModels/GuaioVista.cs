using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

/// <summary>
/// Una scheda del diagnostico: dice soltanto com'è.
/// </summary>
public sealed class GuaioVista : ObservableObject
{
    /// <summary>
    /// Dalla chiave della scheda alla chiave della cura (Risoluzioni.Cure)
    /// che la ripara.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> RiparaDellaScheda =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["rete"] = "rete.ripristina",
            ["usb"] = "usb.ripara",
            ["bluetooth"] = "bluetooth.ripara",
            ["audio"] = "audio.ripara",
            ["stampa"] = "stampa.ripara",
            ["store"] = "store.ripara",
            ["esplora"] = "esplora.riavvia",
            ["ricerca"] = "ricerca.ripara",
            ["ora"] = "ora.sincronizza",
            ["windows-update"] = "windows-update.ripristina",
        };

    private DiagnosiGuaio? _diagnosi;
    private bool _occupato;
    private VoceCura? _voce;
    private bool _inControllo;

    public DiagnosiGuaio? Diagnosi => _diagnosi;

    /// <summary>Un controllo e' gia' partito e non e' ancora tornato.</summary>
    public bool InControllo
    {
        get => _inControllo;
        set
        {
            if (SetProperty(ref _inControllo, value))
                Aggiorna();
        }
    }

    /// <summary>Mentre il controllo e' in corso la scheda non si mostra a posto.</summary>
    public bool MostraAPosto => APosto && !InControllo;

    /// <summary>Informazione su una scheda a posto.</summary>
    public bool DaSapere => MostraAPosto && (_diagnosi?.Informativa ?? false);
    public bool MostraNonPresente => NonPresente && !InControllo;
    public bool MostraDaGuardare => DaGuardare && !InControllo;
    public bool MostraDaSistemare => DaSistemare && !InControllo;

    /// <summary>
    /// Applica la diagnosi solo se il biglietto non e' superato da una
    /// lettura piu' recente.
    /// </summary>
    public bool Imposta(DiagnosiGuaio? d, long biglietto)
    {
        // An out-of-order diagnosis, one older than the last one applied, is rejected and the card
        // stays as it is.
        if (!_ordine.SiApplica(biglietto))
            return false;
        ImpostaAdesso(d);
        return true;
    }

    public void Imposta(DiagnosiGuaio? d)
    {
        // The overload without a ticket takes a fresh one, so later tickets older than this are
        // also refused.
        _ordine.SiApplica(OrdineDelleLetture.Nuova());
        ImpostaAdesso(d);
    }

    private void ImpostaAdesso(DiagnosiGuaio? d)
    {
        // Set on the field, not the property, so Aggiorna runs only once, below.
        _inControllo = false;
        RegolaDellAzione.Applica(d);
        _diagnosi = d;
        // Signals are rebuilt after _diagnosi is assigned because they depend on PuoIgnorare,
        // which reads the new diagnosis.
        RifaiISegnali();
        Aggiorna();
    }

    private void RifaiISegnali()
    {
        Segnali.Clear();
        if (_diagnosi == null)
            return;
        bool sonoIlPrimo = true;
        foreach (var s in _diagnosi.Segnali)
        {
            // Only the first signal gets the ignore option, and only when the card can be ignored.
            Segnali.Add(new DiagnosticViewModel.SegnaleVista(s, Chiave, sonoIlPrimo && PuoIgnorare));
            sonoIlPrimo = false;
        }
    }

    /// <summary>Un'azione sulla scheda e' in corso: Annulla resta chiuso.</summary>
    public bool Occupato
    {
        get => _occupato;
        set
        {
            if (SetProperty(ref _occupato, value))
                OnPropertyChanged(nameof(Annullabile));
        }
    }

    public bool Letta => _diagnosi != null && _diagnosi.Letta;
    public bool APosto => Letta && _diagnosi!.APosto;
    public bool NonPresente => Letta && _diagnosi!.NonPresente;
    public bool DaGuardare => Letta && _diagnosi!.DaGuardare;
    public bool DaSistemare => Letta && _diagnosi!.InDifficolta;

    /// <summary>La chiave della scheda; vuota dove la scheda non ne ha una.</summary>
    public string Chiave
    {
        get => _chiave;
        set
        {
            var v = value ?? "";
            // Same key means nothing to do: signals are not rebuilt.
            if (v == _chiave)
                return;
            _chiave = v;
            // The key feeds PuoIgnorare and each signal, so the signals are rebuilt with it.
            RifaiISegnali();
            OnPropertyChanged(nameof(PuoIgnorare));
        }
    }

    /// <summary>Soltanto dove c'e' da guardare, la scheda ha una chiave e non e' gia' fuori dal conto.</summary>
    public bool PuoIgnorare =>
        DaGuardare && !NonPresente && Chiave.Length > 0 && !FuoriDalConto;

    /// <summary>La scheda e' stata messa da parte da chi guarda.</summary>
    public bool Nascosta
    {
        get => _nascosta;
        set
        {
            if (SetProperty(ref _nascosta, value))
                SceltaCambiata();
        }
    }

    public bool Informazione
    {
        get => _informazione;
        set
        {
            if (SetProperty(ref _informazione, value))
                SceltaCambiata();
        }
    }

    public bool FuoriDalConto => Nascosta || Informazione;

    /// <summary>La scheda ha una lettura da guardare che la scelta di chi guarda non tocca.</summary>
    public bool DaContare => Letta && !NonPresente && (DaSistemare || DaGuardare);

    /// <summary>Aggiorna cio' che dipende dalla scelta di chi guarda.</summary>
    private void SceltaCambiata()
    {
        OnPropertyChanged(nameof(FuoriDalConto));
        OnPropertyChanged(nameof(NelConto));
        OnPropertyChanged(nameof(PuoIgnorare));
        OnPropertyChanged(nameof(ParolaDellaRiga));
        OnPropertyChanged(nameof(Livello));
        // The ignore choice changes PuoIgnorare, which the first signal carries, so the signals
        // are rebuilt.
        RifaiISegnali();
    }

    private bool _nascosta;
    private bool _informazione;

    /// <summary>Riga che conta alle cose da guardare.</summary>
    public bool NelConto => DaContare && !FuoriDalConto;
    /// <summary>Problema che la app sa mettere a posto da sola.</summary>
    public bool DaRiparare => DaSistemare && !_diagnosi!.ServeRiattivare;
    /// <summary>Niente da riparare adesso, ma la scheda e' presente.</summary>
    public bool RiparabileMaNonAdesso => !DaRiparare && !NonPresente;
    /// <summary>Per rimediare serve riattivare un servizio.</summary>
    public bool ServeRiattivare => Letta && _diagnosi!.ServeRiattivare;
    /// <summary>Il nome umano del servizio da riaccendere.</summary>
    public string ServizioDaRiattivare => _diagnosi?.ServizioDaRiattivare ?? "";
    /// <summary>Ci sono segnali da mostrare.</summary>
    public bool HaSegnali => Segnali.Count > 0;

    /// <summary>La spiegazione della diagnosi.</summary>
    public string Spiegazione => _diagnosi?.Spiegazione ?? "";

    /// <summary>La diagnosi della rete consiglia il controllo profondo.</summary>
    public bool ConsigliaProfondo => _diagnosi is DiagnosiRete { ConsigliaProfondo: true };

    public bool ServeGestioneDispositivi => Letta && _diagnosi!.ServeGestioneDispositivi;

    /// <summary>La cura consigliata dalla diagnosi.</summary>
    public string CuraConsigliata => _diagnosi?.CuraConsigliata ?? "";
    public string EtichettaCura => _diagnosi?.EtichettaCura ?? "";

    /// <summary>La scheda letta ha una cura consigliata.</summary>
    public bool HaCuraConsigliata => Letta && CuraConsigliata.Length > 0;

    /// <summary>Problema senza cura mirata.</summary>
    public bool DaRiparareSenzaCuraMirata => DaRiparare && !HaCuraConsigliata;

    /// <summary>
    /// Drops to second place when there is nothing to repair or a targeted cure leads, but never
    /// when the cure matches the card's Ripara.
    /// </summary>
    public bool RiparaGenericoInSecondoPiano => (!DaRiparare || HaCuraConsigliata) && !CuraUgualeAlRipara;

    /// <summary>"Ripara" alzato solo se c'e' davvero qualcosa da fare per la scheda.</summary>
    public bool RiparabileInSecondoPiano => (RiparabileMaNonAdesso || (DaRiparare && HaCuraConsigliata)) && !CuraUgualeAlRipara;

    /// <summary>La cura consigliata e' la stessa del Ripara della scheda.</summary>
    public bool CuraUgualeAlRipara
    {
        get
        {
            if (!HaCuraConsigliata)
                return false;
            // Keys are compared case-insensitively, both in the dictionary and against the cure.
            return RiparaDellaScheda.TryGetValue(Chiave ?? "", out var ripara)
                && string.Equals(ripara, CuraConsigliata, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>La scheda ha il sito del produttore del driver.</summary>
    public bool HaSitoDriver => _diagnosi is DiagnosiVideo dv && dv.SitoDriver.Length > 0;
    public bool HaPaginaProduttore => _diagnosi is DiagnosiDriver dd && dd.PaginaProduttore.Length > 0;

    public bool ServeUtilitaDiPianificazione => _diagnosi is DiagnosiAvvioSospetto dsv && dsv.ServeUtilitaDiPianificazione;

    public bool RimandaAPrestazioni => _diagnosi is DiagnosiMemoria dm && dm.RimandaAPrestazioni;

    public bool ServePrivacy => _diagnosi is DiagnosiMicrofonoWebcam dmw && dmw.ServePrivacy;
    public bool ServePrivacyMicrofono => ServePrivacy && _diagnosi!.Segnali.Any(s => (s.Codice ?? "").StartsWith("permesso-microfono", StringComparison.Ordinal));
    public bool ServePrivacyWebcam => ServePrivacy && _diagnosi!.Segnali.Any(s => (s.Codice ?? "").StartsWith("permesso-webcam", StringComparison.Ordinal));

    /// <summary>La scheda e' letta e presente.</summary>
    public bool Presente => Letta && !NonPresente;

    /// <summary>La scheda ha il cassetto aperto di suo: qualcosa da guardare senza una cura propria.</summary>
    public bool CassettoAperto =>
        (DaGuardare || DaSistemare)
        && !HaCuraConsigliata && !ServeRiattivare
        && (!DaRiparare || !RiparaDellaScheda.ContainsKey(Chiave ?? ""))
        && (ServeGestioneDispositivi || HaSitoDriver || ServePrivacy);

    /// <summary>C'e' spazio da recuperare: Windows.old, file d'installazione o dump.</summary>
    public bool HaWindowsOld => _diagnosi is DiagnosiSpazioNascosto dsn &&
        (dsn.Fatti.WindowsOldGb > 0 || dsn.Fatti.FileInstallazioneGb >= 1 || dsn.Fatti.DumpGb >= 1);

    /// <summary>La scheda del profilo e' letta e ha qualcosa da guardare.</summary>
    public bool HaProfiloDaGuardare => _diagnosi is DiagnosiProfilo { Letta: true, Gravita: not GravitaGuaio.Nessuna };

    /// <summary>La cartella vera del profilo, se c'e' qualcosa da guardare.</summary>
    public string CartellaProfiloVero => _diagnosi is DiagnosiProfilo p && HaProfiloDaGuardare ? p.Fatti.CartellaVera : "";
    public bool HaCartellaProfiloVero => CartellaProfiloVero.Length > 0;

    /// <summary>La cartella di OneDrive come si presentava quando la scheda è stata letta.</summary>
    public string CartellaOneDrive => _diagnosi is DiagnosiOneDrive o && o.Letta && !o.NonPresente ? o.Fatti.Cartella : "";

    /// <summary>La scheda ha una cartella di OneDrive.</summary>
    public bool HaCartellaOneDrive => CartellaOneDrive.Length > 0;

    /// <summary>E' la diagnosi a dire se ha senso vedere l'avvio; senza diagnosi si'.</summary>
    public bool VediAvvioHaSenso => _diagnosi?.VediAvvioHaSenso ?? true;

    /// <summary>
    /// La parola breve per la riga: il titolo del segnale piu' grave, o lo
    /// stato in parole dove non ce n'e' uno.
    /// </summary>
    public string FraseBreve
    {
        get
        {
            // While checking, unread or absent, the row shows the state in words, not a signal
            // title.
            if (InControllo || !Letta || NonPresente || _diagnosi == null)
                return StatoInParole;
            var primo = _diagnosi.Segnali
                .Where(x => x.Gravita != GravitaGuaio.Nessuna)
                .OrderByDescending(x => x.Gravita)
                .FirstOrDefault();
            // Ties in severity keep the order of the signals; a blank title falls back to the
            // state in words.
            return !string.IsNullOrWhiteSpace(primo?.Titolo) ? primo.Titolo.Trim() : StatoInParole;
        }
    }

    /// <summary>La parola della riga, secondo la scelta di chi guarda.</summary>
    public string ParolaDellaRiga =>
        NelConto ? FraseBreve
        : Nascosta && DaContare ? Loc.T("Messa da parte da te", "Set aside by you")
        : Informazione && DaContare ? Loc.T("Già curata", "Already treated")
        : StatoInParole;

    public string StatoInParole => InControllo ? Loc.T("Controllo in corso…", "Checking…")
        : !Letta ? ParoleDegliStati.NonLetto
        : NonPresente ? Loc.T("Non c'è", "Not present")
        : DaSistemare ? ParoleDegliStati.DaSistemare
        : DaGuardare ? ParoleDegliStati.DaControllare
        : (_diagnosi?.Informativa ?? false) ? ParoleDegliStati.DaSapere
        : ParoleDegliStati.NellaNorma;

    /// <summary>"da-sistemare" | "da-guardare" | "informazione" | "ok" | "sconosciuto".</summary>
    public string Livello => InControllo
        ? "sconosciuto"
        : !Letta ? "sconosciuto"
        : NonPresente ? "sconosciuto"
        : (FuoriDalConto && DaContare) ? "sconosciuto"
        : DaSistemare ? "da-sistemare"
        : DaGuardare ? "da-guardare"
        : (_diagnosi?.Informativa ?? false) ? "informazione"
        : "ok";

    public string Esito
    {
        get => _esito;
        set => SetProperty(ref _esito, value);
    }

    /// <summary>
    /// L'ultima cura che la scheda ha eseguito: da lì "Annulla" sa cosa
    /// riportare indietro.
    /// </summary>
    public VoceCura? UltimaVoce
    {
        get => _voce;
        set
        {
            // Assigned without an equality check, so Annullabile is re-announced even for the same
            // entry.
            _voce = value;
            OnPropertyChanged(nameof(Annullabile));
        }
    }

    /// <summary>Annulla si apre solo dove c'è da annullare e non si sta già facendo altro.</summary>
    public bool Annullabile => _voce != null && _voce.Annullabile && !_occupato;

    /// <summary>Notifica il cambio di tutto cio' che dipende dalla diagnosi.</summary>
    public void Aggiorna()
    {
        // A name that is missing here is never refreshed when the diagnosis changes; a few are
        // listed twice.
        foreach (var nome in new[]
        {
            nameof(Letta), nameof(APosto), nameof(NonPresente), nameof(DaGuardare), nameof(DaSistemare),
            nameof(ServeRiattivare), nameof(StatoInParole), nameof(DaRiparare), nameof(RiparabileMaNonAdesso),
            nameof(CuraConsigliata), nameof(EtichettaCura), nameof(HaCuraConsigliata), nameof(RiparabileInSecondoPiano),
            nameof(CuraUgualeAlRipara), nameof(DaRiparareSenzaCuraMirata), nameof(RiparaGenericoInSecondoPiano),
            nameof(HaSitoDriver), nameof(HaPaginaProduttore), nameof(RimandaAPrestazioni), nameof(ServeUtilitaDiPianificazione),
            nameof(HaSegnali), nameof(Spiegazione), nameof(ConsigliaProfondo), nameof(ServeGestioneDispositivi),
            nameof(Annullabile), nameof(Diagnosi), nameof(ServePrivacy), nameof(ServePrivacyMicrofono),
            nameof(ServePrivacyWebcam), nameof(Presente), nameof(CassettoAperto), nameof(HaWindowsOld),
            nameof(HaProfiloDaGuardare), nameof(CartellaProfiloVero), nameof(HaCartellaProfiloVero),
            nameof(CartellaOneDrive), nameof(HaCartellaOneDrive), nameof(VediAvvioHaSenso),
            nameof(DaRiparareSenzaCuraMirata), nameof(RiparaGenericoInSecondoPiano), nameof(InControllo),
            nameof(MostraAPosto), nameof(DaSapere), nameof(MostraNonPresente), nameof(MostraDaGuardare),
            nameof(MostraDaSistemare), nameof(Livello), nameof(FraseBreve), nameof(ParolaDellaRiga),
            nameof(NelConto), nameof(PuoIgnorare),
        })
            OnPropertyChanged(nome);
    }

    private string _esito = "";
    private string _chiave = "";

    public ObservableCollection<DiagnosticViewModel.SegnaleVista> Segnali { get; } = new();

    private readonly OrdineDelleLetture _ordine = new OrdineDelleLetture();
}
