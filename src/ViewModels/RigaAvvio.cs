using System.Data;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using static BraleTra.Helpers.Loc;

namespace BraleTra.ViewModels;

/// <summary>
/// Una riga in tabella: un programma di avvio (<see cref="Voce"/> vuoto,
/// <see cref="EIntestazione"/>) oppure una sua voce.
/// </summary>
public sealed class RigaAvvio : ObservableObject
{
    public RigaAvvio(ProgrammaDiAvvio programma, StartupItem? voce)
    {
        this.Programma = programma;
        Voce = voce;
    }

    public ProgrammaDiAvvio Programma { get; }

    /// <summary>Vuoto sulle righe di intestazione di un programma.</summary>
    public StartupItem? Voce { get; }

    public bool EIntestazione => Voce == null;

    /// <summary>Una voce di un programma che ne ha più d'una.</summary>
    public bool EVoceDiUnGruppo => Voce != null && Programma.HaPiuVoci;

    //  Collasso di un programma con più voci.
    private bool _aperto;

    /// <summary>Se le voci di questo programma sono a vista.</summary>
    public bool Aperto
    {
        get => _aperto;
        set { if (SetProperty(ref _aperto, value)) { OnPropertyChanged(nameof(IconaApri)); OnPropertyChanged(nameof(NomeApri)); } }
    }

    public string IconaApri => Aperto ? "ChevronDown24" : "ChevronRight24";

    public string NomeApri => Aperto ? T("Nascondi le voci di {0}", "Hide the entries of {0}", Programma.Nome) : T("Mostra le voci di {0}", "Show the entries of {0}", Programma.Nome);

    /// <summary>Chiave della riga.
    /// Una voce e il suo programma non possono averla uguale: il prefisso lo impedisce.</summary>
    public string Identita => Voce != null ? "v:" + Voce.Location + ":" + (Voce.Name ?? "").ToLowerInvariant() : "p:" + Programma.Chiave;

    /// <summary>Il gruppo del programma, lo stesso per le sue voci.</summary>
    public string Gruppo => Programma.Gruppo;

    // L’intestazione prende icona e voce dalla voce principale del programma.
    private StartupItem Rappresentante => Voce ?? Programma.Principale;

    public System.Windows.Media.ImageSource? IconSource => Rappresentante?.IconSource;

    public string Nome => Voce?.NomeVisibile ?? Programma.Nome;

    //  Sulla riga di un programma il conto delle sue voci; su una voce il nome del file
    //  del comando.
    public string SottoRiga
    {
        get
        {
            if (Voce != null)
            {
                string comando = Voce.ComandoLeggibile;
                try
                {
                    // GetFileName can throw on some malformed paths; the readable command is shown
                    // whole in that case or when no file name results.
                    string file = Path.GetFileName(comando);
                    return !string.IsNullOrEmpty(file) ? file : comando;
                }
                catch
                {
                    return comando;
                }
            }

            int accese = Programma.QuanteAccese;
            // The on-count is shown only for a partial mix: with 2 of 5 on it reads the entry
            // count plus 2 on, while all on or all off shows the entry count alone.
            return accese > 0 && accese < Programma.Quante
                ? Programma.QuanteVociText + ", " + Loc.N(accese, "1 accesa", "{0} accese", "1 on", "{0} on")
                : Programma.QuanteVociText;
        }
    }

    public string Comando => Voce?.Command ?? "";

    /// <summary>Su un programma con più voci: <c>true</c> se <b>una sua</b> voce si è rimessa
    /// all’avvio da sola.</summary>
    public bool RimessoDaSolo => Voce?.RimessoDaSolo
        ?? Programma.Voci.Any(v => v.RimessoDaSolo);

    public string NotaRimessoDaSolo => Voce != null
        ? Voce.NotaRimessoDaSolo
        : Programma.Voci.FirstOrDefault(v => v.RimessoDaSolo) is { } rimessa
            ? T("Una sua voce, {0}, si è rimessa all’avvio da sola dopo che BraleTra l’aveva tolta. Togliendola di nuovo si spegne come fa Gestione attività.", "One of its entries, {0}, put itself back at startup after BraleTra had removed it. Removing it again turns it off the way Task Manager does.", rimessa.NomeVisibile)
            : "";

    public bool UsatoDaBraleTra => Voce?.UsatoDaBraleTra
        ?? Programma.Voci.Any(v => v.UsatoDaBraleTra);

    public string EtichettaBraleTra => UsatoDaBraleTra ? ComponentiDiBraleTra.Etichetta : "";
    public string PercheBraleTra => UsatoDaBraleTra ? ComponentiDiBraleTra.Perche : "";

    public bool Protetto => Voce?.Protetto ?? Programma.Protetto;

    /// <summary>Per le voci che BraleTra non può attivare o disattivare.</summary>
    public string EtichettaProtetto => T("Sempre all’avvio", "Always at startup");

    public string StatoInTabella => Voce != null
        ? Voce.StatoInTabella
        : Programma.Orfano
            ? T("Voce orfana", "Orphan entry")
            : (Programma.Parte
                ? T("Acceso", "On")
                : T("Spento", "Off"));

    /// <summary>Il livello dello switch, dalla voce o, sulla riga di un programma, dal
    /// programma.</summary>
    public string LivelloAccensione
        => Voce?.LivelloAccensione
        ?? StatoAccensione.Livello(Programma.Parte, Programma.Orfano);

    public string CostoAvvioText => Voce != null
        ? Voce.CostoAvvioText
        : Programma.CostoSecondi > 0 ? ContoAccensione.Secondi(Programma.CostoSecondi) : "";

    /// <summary>Scomposizione del costo in tabella.</summary>
    public string CostoAvvioDettaglio => Voce != null
        ? Voce.CostoAvvioDettaglio
        : Programma.Voci.Where(v => v.Attivo && v.CostoAvvioSecondi > 0d).ToList() is { Count: 1 } m
            ? m[0].CostoAvvioDettaglio
            : ((Programma.Voci.Count(v => v.Attivo && v.CostoAvvioSecondi > 0d)) is > 1 and var n
                ? T("somma di {0} voci", "sum of {0} entries", n)
                : "");

    /// <summary>
    /// On a header, a total of three seconds or more counts as heavy.
    /// </summary>
    public bool CostoAvvioPesante => Voce?.CostoAvvioPesante ?? Programma.CostoSecondi >= 3;

    /// <summary>La cella “Per chi”; se le voci differiscono, lo dice.</summary>
    public string PerChi => Voce != null
        ? Voce.PerChi
        : Programma.Voci.Select(v => v.PerChi).Distinct().ToList() is { Count: 1 } c
            ? c[0]
            : T("Diverso per ogni voce", "Different for each entry");

    /// <summary>
    /// Header text lists name, count, state, account and, only when present, cost, separated by
    /// commas.
    /// </summary>
    public override string ToString() => Voce != null
        ? Voce.ToString()
        : Programma.Nome + ", " + Programma.QuanteVociText + ", " + StatoInTabella
          + ", " + PerChi
          + (CostoAvvioText.Length > 0 ? ", " + CostoAvvioText : "");
}
