using System.Collections.Generic;

namespace BraleTra.Services;

/// <summary>Un DNS da provare: un nome e i suoi indirizzi. Una riga senza indirizzi
/// è quella automatica.</summary>
public sealed class CandidatoDns
{
    public string Nome { get; set; } = "";
    public List<string> Indirizzi { get; set; } = new();
    /// <summary>
    /// No addresses means the automatic DNS, not an empty server list.
    /// </summary>
    public bool Automatico => Indirizzi.Count == 0;
}

/// <summary>La misura di un insieme di indirizzi DNS.
///
/// Mediana è la mediana dei tempi di risposta (null se nessuna risposta), Fallite
/// quante richieste non hanno risposto, Oscilla se la misura è stata instabile.</summary>
public sealed class MisuraDns
{
    /// <summary>
    /// In the same unit as the response times; null when no request got an answer.
    /// </summary>
    public int? Mediana { get; set; }
    public int Fallite { get; set; }
    public bool Oscilla { get; set; }
}

/// <summary>Quello che ha trovato la misura dei DNS.
///
/// Scheda è l'interfaccia di rete misurata; Attuali sono i DNS in uso, Attuale la loro
/// misura; DelRouter sono i DNS offerti dal router; Alternative le altre righe provate,
/// ciascuna con la sua misura.</summary>
public sealed class FattiDns
{
    public string Scheda { get; set; } = "";
    public List<string> Attuali { get; set; } = new();
    public MisuraDns? Attuale { get; set; }
    public List<string> DelRouter { get; set; } = new();

    /// <summary>Se i DNS sono impostati a mano: null se non si sa.</summary>
    public bool? Manuali { get; set; }

    /// <summary>Se i DNS sono imposti: null se non si sa.</summary>
    public bool? Imposto { get; set; }

    /// <summary>Se c'è una VPN: null se non si sa.</summary>
    public bool? Vpn { get; set; }

    /// <summary>Se il PC è gestito da un'organizzazione: null se non si sa.</summary>
    public bool? PcGestito { get; set; }

    /// <summary>
    /// Each tried row keeps its own measure, in the order the rows were tried.
    /// </summary>
    public List<(CandidatoDns Scelta, MisuraDns Misura)> Alternative { get; set; } = new();
}
