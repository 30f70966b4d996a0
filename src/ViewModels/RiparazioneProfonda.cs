/*
 * Holds the state of one deep-repair entry: four display texts fixed at construction, plus
 * observable flags for the run in progress, the outcome text, whether that outcome is negative,
 * and visibility, all raising change notifications through ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BraleTra.ViewModels;

/// <summary>Voce di «Riparazione profonda»: testo fisso + aree di scrittura gestite dal motore.</summary>
public sealed class RiparazioneProfonda : ObservableObject
{
    private bool _inCorso;
    private string _esito = "";
    private bool _esitoNegativo;
    private bool _visibile = true;

    public string Icona { get; } = "";
    public string Titolo { get; } = "";
    public string Descrizione { get; } = "";
    public string Pulsante { get; } = "";

    /// <summary>
    /// Only the key is set here, so Icona, Titolo, Descrizione and Pulsante stay empty.
    /// </summary>
    public RiparazioneProfonda(string chiave) => Chiave = chiave;

    public RiparazioneProfonda(string chiave, string icona, string titolo, string descrizione, string pulsante)
        : this(chiave)
    {
        Icona = icona;
        Titolo = titolo;
        Descrizione = descrizione;
        Pulsante = pulsante;
    }
    public string Chiave { get; }

    public bool InCorso
    {
        get => _inCorso;
        set => SetProperty(ref _inCorso, value);
    }
    public string Esito
    {
        get => _esito;
        // Null becomes empty so HaEsito can read Length safely; HaEsito is notified only when the
        // text actually changed.
        set { if (SetProperty(ref _esito, value ?? "")) OnPropertyChanged(nameof(HaEsito)); }
    }
    public bool EsitoNegativo
    {
        get => _esitoNegativo;
        set => SetProperty(ref _esitoNegativo, value);
    }
    public bool HaEsito => Esito.Length > 0;

    public bool Visibile
    {
        get => _visibile;
        set => SetProperty(ref _visibile, value);
    }
}
