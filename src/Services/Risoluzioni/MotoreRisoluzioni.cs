namespace BraleTra.Services.Risoluzioni;

/// <summary>Un segno di guasto, con dove si legge e come ripararlo.</summary>
public class SegnaleGuaio
{
    /// <summary>Nome stabile, usato altrove per riconoscere il segnale.</summary>
    public string Codice { get; set; } = "";

    public GravitaGuaio Gravita { get; set; }
    public string Titolo { get; set; } = "";
    public string Dettaglio { get; set; } = "";
    public string Quando { get; set; } = "";

    public string VoceDaCercare { get; set; } = "";

    public string RisoltoDa { get; set; } = "";

    public string Scelta { get; set; } = "";

    public string FuoriDalComputer { get; set; } = "";
}

/// <summary>
/// L'esito di una diagnosi: i segnali di guasto trovati, la loro gravità e la cura consigliata.
/// </summary>
public class DiagnosiGuaio
{
    /// <summary>Se ha senso mostrarla in apertura del programma.</summary>
    public virtual bool VediAvvioHaSenso => true;

    /// <summary>Falso se non si è potuta leggere del tutto: il check-up non dichiara allora "a posto", non sia mai.</summary>
    public bool Letta { get; set; }

    /// <summary>Il segnale di guasto più grave trovato nell'elenco.</summary>
    public GravitaGuaio Gravita { get; set; }
    public bool ServeRiattivare { get; set; }

    public bool ServeGestioneDispositivi { get; set; }
    public bool InDifficolta => Gravita == GravitaGuaio.InDifficolta;
    public bool DaGuardare => Gravita == GravitaGuaio.DaGuardare;
    /// <summary>Si può dire "a posto" solo se la lettura è riuscita e non c'è niente.</summary>
    public bool APosto => Letta && Gravita == GravitaGuaio.Nessuna && !NonPresente;
    public bool NonPresente { get; set; }
    public bool Informativa { get; set; }

    public List<SegnaleGuaio> Segnali { get; set; } = new();
    public string Spiegazione { get; set; } = "";

    public string ServizioDaRiattivare { get; set; } = "";

    public string CuraConsigliata { get; set; } = "";

    public string EtichettaCura { get; set; } = "";

    /// <summary>C'è un segnale con questo codice, o con questo codice seguito da ":".</summary>
    public bool Ha(string codice)
    => Segnali.Any(s => s.Codice == codice || s.Codice.StartsWith(codice + ":", StringComparison.Ordinal));

    /// <summary>Il segnale di guasto peggiore della lista.</summary>
    public static GravitaGuaio Peggiore(IEnumerable<SegnaleGuaio> segnali)
    {
        // Starts from Nessuna, so an empty list gives Nessuna; this relies on the enum ordering
        // severities from least to worst.
        var peggiore = GravitaGuaio.Nessuna;
        foreach (var s in segnali)
            if (s.Gravita > peggiore) peggiore = s.Gravita;
        return peggiore;
    }
}

public sealed class EsitoRiparazioneGuaio
{
    public string Testo { get; set; } = "";
    public bool Riuscita { get; set; }
    public List<string> PassiFatti { get; set; } = new();
    public List<string> PassiNonRiusciti { get; set; } = new();
    /// <summary>Quale pulsante di cura era stato premuto.</summary>
    public VoceCura Voce { get; set; }

    /// <summary>La riparazione non è partita.</summary>
    public bool NonAvviata { get; set; }
    public bool ServeRiavvio { get; set; }
}

/// <summary>
/// L'esito di un comando dato a Windows, e come raccontarlo.
/// </summary>
public sealed class EsitoComando
{
    public int Codice { get; set; }

    /// <summary>Il comando non si è chiuso in tempo; potrebbe avere ancora da finire il proprio lavoro.</summary>
    public bool AncoraAlLavoro { get; set; }
    /// <summary>Il comando lo si è dato del tutto solo se si è avviato e ha concluso.</summary>
    public bool Ok => Avviato && (Codice is 0 or 3010) && !AncoraAlLavoro;
    /// <summary>Falso se il comando non è partito.</summary>
    public bool Avviato { get; set; } = true;

    /// <summary>Il codice 3010: Windows chiede un riavvio.</summary>
    public bool ServeRiavvio => Avviato && Codice == 3010;
    public string Uscita { get; set; } = "";

    /// <summary>Il motivo da raccontare all'utente; se il comando non è andato bene, lo scrive anche nel log.</summary>
    public string Motivo(string area, string cosaStavaFacendo)
    {
        // Only outcomes that aren't Ok are logged; success text goes only to the user.
        if (!Ok)
            Log.Warn(area, $"{cosaStavaFacendo}: codice {Codice}{(Avviato ? "" : " (non avviato)")}, uscita: {(Uscita ?? "").Trim()}");
        if (!Avviato) return Helpers.Loc.T("il comando di Windows non è partito", "the Windows command didn't start");
        if (AncoraAlLavoro) return Helpers.Loc.T("non ha finito nel tempo previsto e non è stato interrotto: sta ancora lavorando da solo, meglio non spegnere il computer finché non finisce", "it didn't finish in the expected time and wasn't interrupted: it's still working on its own, better not to turn the computer off until it finishes");
        return Codice == 0 ? Helpers.Loc.T("Windows ha accettato il comando", "Windows accepted the command")
            : Helpers.Loc.T("Windows ha risposto con l'errore {0}", "Windows answered with error {0}", Codice < 0 || Codice > ushort.MaxValue ? "0x" + Codice.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) : Codice.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
