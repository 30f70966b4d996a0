using System;
using System.Collections.Generic;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Un driver da rimettere su una periferica: il pacchetto in uso e quello nuovo.
/// </summary>
public sealed class DriverDaRimettere
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    /// <summary>
    /// Codice is copied from the device entry, as OffertaDriver.PerIl does with
    /// VocePeriferica.Codice.
    /// </summary>
    public int Codice { get; set; }

    /// <summary>Il pacchetto che usa il computer ora.</summary>
    public PacchettoDriver? Attuale { get; set; }

    /// <summary>Il pacchetto da mettere.</summary>
    public PacchettoDriver Nuovo { get; set; } = new();

    /// <summary>
    /// Il pacchetto nuovo è lo stesso già in uso (stesso .inf e stessa versione):
    /// si reinstalla.
    /// </summary>
    public bool Reinstalla => Attuale is not null
                        && Attuale.Inf.Equals(Nuovo.Inf, System.StringComparison.OrdinalIgnoreCase)
                        && Attuale.Versione == Nuovo.Versione;
}

/// <summary>
/// Un aggiornamento di driver offerto da Windows Update per una periferica di
/// questo computer.
/// </summary>
public sealed class OffertaDriver
{
    public string UpdateId { get; set; } = "";
    public string Titolo { get; set; } = "";

    /// <summary>L'id hardware a cui si rivolge l'aggiornamento.</summary>
    public string IdHardware { get; set; } = "";
    public string Fornitore { get; set; } = "";
    public DateTime Data { get; set; }

    // ─── La periferica a cui si riferisce l'offerta ───
    /// <summary>Id della periferica (<see cref="VocePeriferica"/>).</summary>
    public string DispositivoId { get; set; } = "";
    public string DispositivoNome { get; set; } = "";
    public int Codice { get; set; }
    /// <summary>Il pacchetto che la periferica ha adesso.</summary>
    public PacchettoDriver? Attuale { get; set; }

    /// <summary>
    /// A new offer is built for each device, so one Windows Update offer can be matched to several
    /// devices without sharing the device fields.
    /// </summary>
    public OffertaDriver PerIl(VocePeriferica v, PacchettoDriver? attuale)
    {
        return new OffertaDriver
        {
            UpdateId = UpdateId,
            Titolo = Titolo,
            IdHardware = IdHardware,
            Fornitore = Fornitore,
            Data = Data,
            DispositivoId = v.Id,
            DispositivoNome = v.Nome,
            Codice = v.Codice,
            Attuale = attuale
        };
    }
}

/// <summary>
/// Risposta di <see cref="IMondoDriverWu.Cerca"/>.  <c>Finita</c> separa «Windows
/// non ha trovato nulla» da «Windows ha smesso prima di finire la ricerca».
/// </summary>
public sealed class RicercaDriverWu
{
    /// <summary><c>true</c>: la ricerca si è conclusa.</summary>
    public bool Finita { get; set; }

    /// <summary><c>true</c>: la ricerca è riuscita.</summary>
    public bool Riuscita { get; set; }

    /// <summary>Codice di uscita di Windows Update, in testo.</summary>
    public string Codice { get; set; } = "";

    /// <summary>Gli aggiornamenti di driver trovati.</summary>
    public List<OffertaDriver> Offerte { get; set; } = new();
}

/// <summary>
/// Quando la ricerca di Windows Update non è disponibile: nessuna offerta e
/// nessuna installazione.
/// </summary>
public sealed class MondoDriverWuVuoto : IMondoDriverWu
{
    /// <summary>
    /// Finita is true and Riuscita false: the search counts as ended, not cut short.
    /// SiTolgonoLeCopieVecchie therefore still keeps the old copies.
    /// </summary>
    public RicercaDriverWu Cerca(TimeSpan tetto) => new() { Finita = true, Riuscita = false };
    public int Installa(string updateId, TimeSpan tetto, Action<string>? passo, out bool serveRiavvio)
    { serveRiavvio = false; return -1; }
}
