using System;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>Come si sceglie tra i valori possibili di un'impostazione.</summary>
public sealed class ValoreScelta
{
    /// <summary>
    /// The value actually applied; Nome is what is shown and said.
    /// </summary>
    public string Valore = "";
    public string Nome = "";
    public string[] Parole = Array.Empty<string>();
    public ValoreScelta(string valore, string nome, string[] parole)
    { Valore = valore; Nome = nome; Parole = parole ?? Array.Empty<string>(); }
}

/// <summary>
/// Una cosa di Windows che so girare per le tue parole: le etichette delle opzioni
/// sono le STESSE della finestra di IMPOSTAZIONI, per non doverne tenere un paio.
/// </summary>
public sealed class VoceImpostazione
{
    public TipoImpostazione Tipo;
    public ConfermaImpostazione Conferma;
    /// <summary>
    /// Only describes the change; nothing in this file restarts anything.
    /// </summary>
    public bool ServeRiavvio;   // se la modifica da effetto solo dopo un riavvio

    public string Chiave = "";
    public string Nome = "";     // l'etichetta corta, quella della finestra
    public string Breve = "";    // per "quali impostazioni ci sono"
    public string[] Parole = Array.Empty<string>();
    public ValoreScelta[] Valori = Array.Empty<ValoreScelta>();

    /// <summary>Spiegazione di che cosa fa il cambio, da leggere prima di agire.</summary>
    public string Effetto = "";

    public VoceImpostazione(string chiave, string nome, string breve, string[] parole,
        string effetto, ConfermaImpostazione conferma = ConfermaImpostazione.Mai,
        TipoImpostazione tipo = TipoImpostazione.Interruttore, ValoreScelta[] valori = null,
        bool serveRiavvio = false)
    {
        // Null parole, effetto and valori are turned into empty values. With no arguments the
        // defaults are an on/off switch that never asks for confirmation.
        Chiave = chiave; Nome = nome; Breve = breve; Parole = parole ?? Array.Empty<string>();
        Effetto = effetto ?? ""; Conferma = conferma; Tipo = tipo; Valori = valori ?? Array.Empty<ValoreScelta>();
        ServeRiavvio = serveRiavvio;
    }

    /// <summary>Conferma che va chiesta per QUESTO cambio: sempre, mai, o solo
    /// quando si spegne.</summary>
    public bool VuoleUnSi(string valoreNuovo)
    {
        // Sempre always asks and Mai never does. Any other mode asks only when the new value is
        // exactly "off", compared case-sensitively, so "Off" or "OFF" would not ask.
        if (Conferma == ConfermaImpostazione.Sempre) return true;
        if (Conferma == ConfermaImpostazione.Mai) return false;
        return "off".Equals(valoreNuovo, StringComparison.Ordinal);
    }
}
