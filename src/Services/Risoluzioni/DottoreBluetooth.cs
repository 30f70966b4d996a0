using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Un dispositivo come lo vede Gestione dispositivi, con il codice del suo problema.</summary>
public sealed class DispositivoBluetooth
{
    public string Nome { get; set; } = "";
    public string Id { get; set; } = "";
    public int CodiceErrore { get; set; }
    public bool Adattatore { get; set; }
}

public sealed class FattiBluetooth
{
    /// <summary>
    /// Defaults to true, so only a reader that explicitly failed marks the facts as unread.
    /// </summary>
    public bool Letti { get; set; } = true;
    /// <summary>Dall'elenco completo, adattatori e associati con i loro codici di errore.</summary>
    public List<DispositivoBluetooth> Dispositivi { get; set; } = new();

    /// <summary>Gli adattatori presenti: quelli assenti da Gestione dispositivi non contano.</summary>
    public IEnumerable<DispositivoBluetooth> Adattatori => Dispositivi
        .Where(d => d.Adattatore && !DispositiviAssenti.Assente(d.CodiceErrore));
    /// <summary>
    /// Counts every non-adapter device, including ones Gestione dispositivi marks as absent, unlike
    /// Adattatori.
    /// </summary>
    public int Associati => Dispositivi.Count(d => !d.Adattatore);

    /// <summary>I servizi del Bluetooth, per nome.</summary>
    public Dictionary<string, InfoServizio> Servizi { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Modalità aereo attiva; null se il computer non risponde sulla modalità aereo.</summary>
    public bool? ModalitaAereo { get; set; }
}

public sealed class DiagnosiBluetooth : DiagnosiGuaio
{
    public FattiBluetooth Fatti { get; set; } = new FattiBluetooth();
    /// <summary>Le Impostazioni (Bluetooth e dispositivi, devices-advanced) sono il posto per riconnettere.</summary>
    public bool ServeImpostazioni { get; set; }
}
