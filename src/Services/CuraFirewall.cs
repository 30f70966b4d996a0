using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

/// <summary>Il firewall di Windows per profilo di rete: leggerlo e accenderlo o spegnerlo.</summary>
public interface IMondoFirewall
{
    FattiFirewall Leggi();
    /// <summary>Accende o spegne il firewall sui profili della maschera (1 dominio, 2 privato, 4 pubblico); se Windows lo ha accettato.</summary>
    bool Imposta(int profili, bool acceso);
}

/// <summary>
/// Riaccende il firewall di Windows sui profili in uso dove è spento, e sa rispegnerlo come stava.
/// Non parte se il computer è gestito, se un altro programma fa la guardia o se un criterio lo ha
/// spento. Dopo ogni modifica lo stato si rilegge.
/// </summary>
public sealed class CuraFirewall
{
    /// <summary>Chiave dell'annullamento in <see cref="CuraServizi.Annullatori"/>.</summary>
    public const string Ripristino = "firewall";

    private readonly IMondoFirewall _mondo;
    private readonly RegistroCure? _registro;

    public CuraFirewall(IMondoFirewall mondo, CuraServizi? cure, RegistroCure? registro)
    {
        _mondo = mondo;
        _registro = registro;
        if (cure is not null) cure.Annullatori[Ripristino] = Annulla;
    }

    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    public EsitoRiparazioneGuaio Riaccendi()
    {
        var e = new EsitoRiparazioneGuaio();
        FattiFirewall? prima = null;
        try { prima = _mondo.Leggi(); } catch (Exception ex) { Log.Warn("cura-firewall", "lettura: " + ex.Message); }
        if (!ProtezioneDiBase.SiPuoRiaccendere(prima))
        {
            string chi = ProtezioneDiBase.ChiGestisceIlFirewall(prima);
            e.NonAvviata = true;
            e.Testo = chi.Length > 0
                ? Loc.T("Riparazione non avviata: il firewall lo gestisce {0}. Niente è cambiato.", "Repair not started: the firewall is handled by {0}. Nothing changed.", chi)
                : Loc.T("Riparazione non avviata: il firewall è già acceso, oppure il computer è gestito o un criterio lo tiene spento. Niente è cambiato.",
                        "Repair not started: the firewall is already on, or the computer is managed or a policy keeps it off. Nothing changed.");
            return UltimaRiparazione = e;
        }
        int profili = prima!.ProfiliSpenti;
        bool detto = _mondo.Imposta(profili, true);
        FattiFirewall? dopo = null;
        try { dopo = _mondo.Leggi(); } catch { }
        e.Riuscita = detto && dopo != null && (dopo.ProfiliSpenti & profili) == 0 && dopo.Acceso != false;
        if (e.Riuscita)
            try
            {
                e.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = "firewall.riaccendi",
                    Cosa = Loc.T("Firewall di Windows riacceso sulla rete {0}", "Windows firewall turned back on for the {0} network", ProtezioneDiBase.ProfiliInParole(profili)),
                    Ripristino = Ripristino,
                    Riuscita = true,
                    Dati = new Dictionary<string, string> { ["profili"] = profili.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                });
            }
            catch (Exception ex) { Log.Warn("cura-firewall", "registro: " + ex.Message); }
        e.Testo = e.Riuscita
            ? Loc.T("Riletto: il firewall di Windows è acceso.", "Checked again: the Windows firewall is on.")
            : Loc.T("Il firewall risulta ancora spento: Windows non ha accettato la modifica.", "The firewall still reads off: Windows didn't accept the change.");
        if (e.Voce != null)
        {
            e.Testo += " " + Loc.T("Da “Cosa è cambiato” si può rimettere com'era.", "It can be put back from “What changed”.");
            e.Voce.Esito = e.Testo;
        }
        return UltimaRiparazione = e;
    }

    /// <summary>Rispegne il firewall sui profili che la cura aveva riacceso, e rilegge.</summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        if (voce == null || voce.Ripristino != Ripristino || !voce.Dati.TryGetValue("profili", out var s) || !int.TryParse(s, out var profili) || profili == 0)
            return new EsitoCura { Rifiutata = true, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        bool detto = _mondo.Imposta(profili, false);
        FattiFirewall? dopo = null;
        try { dopo = _mondo.Leggi(); } catch { }
        bool ok = detto && dopo != null && (dopo.ProfiliSpenti & profili) == profili;
        return new EsitoCura
        {
            Riuscita = ok,
            Testo = ok ? Loc.T("Riletto: il firewall è di nuovo spento sulla rete {0}, com'era prima.", "Checked again: the firewall is off again for the {0} network, as before.", ProtezioneDiBase.ProfiliInParole(profili))
                       : Loc.T("Il firewall non è tornato com'era: Windows non ha accettato la modifica.", "The firewall didn't go back as it was: Windows didn't accept the change."),
        };
    }
}
