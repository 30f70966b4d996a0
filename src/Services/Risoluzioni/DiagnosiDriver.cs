/*
 * Holds, as settable data, what a driver diagnosis gathered, and attaches it to a DiagnosiGuaio
 * subclass with two text fields.
 */
using System;
using System.Collections.Generic;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Quanto la prima diagnosi dei driver ha misurato.
/// </summary>
public sealed class FattiDriver
{
    /// <summary>
    /// Starts true, so a new instance counts as read until code sets it otherwise.
    /// </summary>
    public bool Letti
    {
        get; set;
    } = true;

    public List<RitornoDriver> Ritorni
    {
        get; set;
    } = new();

    /// <summary>
    /// Nullable and left null, unlike the lists, which start empty.
    /// </summary>
    public PerifericheOra? Periferiche
    {
        get; set;
    }

    public DriverOra? Driver
    {
        get; set;
    }

    public List<DriverDaRimettere> Installabili
    {
        get; set;
    } = new();

    public RicercaDriverWu? UltimaRicerca
    {
        get; set;
    }

    /// <summary>
    /// No initializer, so it stays DateTime.MinValue until a search time is set.
    /// </summary>
    public DateTime QuandoLaRicerca
    {
        get; set;
    }

    public List<OffertaDriver> Offerte
    {
        get; set;
    } = new();

    public List<VocePeriferica> SenzaDriverAdatto
    {
        get; set;
    } = new();
}

public sealed class DiagnosiDriver : DiagnosiGuaio
{
    /// <summary>
    /// Starts as an empty FattiDriver, so it is not null unless set so.
    /// </summary>
    public FattiDriver Fatti
    {
        get; set;
    } = new();

    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string PaginaProduttore
    {
        get; set;
    } = "";

    /// <summary>
    /// Dove cercare il driver.
    /// </summary>
    public string DoveCercare
    {
        get; set;
    } = "";
}
