using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.ViewModels;

public class OrphanCandidateVm : ObservableObject
{
    public OrphanCandidate Model { get; }
    public string Path => Model.Path;
    /// <summary>
    /// L'etichetta tecnica ("RegistryKey" / "Folder") resta per il confronto interno; quella
    /// che vede la scheda è DiChi («Residuo di …»), perché «RegistryKey» non dice nulla
    /// a chi non sa cos'è un registro.
    /// </summary>
    public string Type => Model.Type;

    /// <summary>L'icona dell'elenco Residui: cartella per le cartelle, altrimenti il simbolo del residuo o la chiave.</summary>
    public string TypeIcon => ECartella ? "Folder24" : Model.Residuo?.Simbolo ?? "Key24";

    /// <summary>Il titolo del residuo; in mancanza, il nome del file o della cartella.</summary>
    public string Titolo => Model.Residuo?.Titolo ?? System.IO.Path.GetFileName(Model.Path);

    /// <summary>La riga del motivo sulla scheda.</summary>
    public string Motivo => Model.Residuo?.Motivo ?? Model.DetectionReason;

    /// <summary>È una cartella: se vuota, la dimensione dice «vuota».</summary>
    public bool ECartella =>
        Model.Residuo?.ECartella ?? Model.Type != "RegistryKey";

    public string DiChi =>
        !RelatedProgram.Contains(", ")
            ? Model.UninstallDate.HasValue
                ? Loc.T("Residuo di {0}, tolto il {1}", "Leftover of {0}, removed on {1}", RelatedProgram, Model.UninstallDate.Value.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate))
                : Loc.T("Residuo di {0}", "Leftover of {0}", RelatedProgram)
            : Loc.T("Residuo di {0}, programmi tolti", "Leftover of {0}, removed programs", RelatedProgram);
    public string RelatedProgram => string.IsNullOrEmpty(Model.RelatedProgram)
        ? Loc.T("Sconosciuto", "Unknown") : Model.RelatedProgram;
    public string SizeReadable =>
        Model.SizeBytes == 0 ? (ECartella ? Loc.T("vuota", "empty") : "-") : FormatBytes(Model.SizeBytes);
    public string UninstallDateReadable =>
        Model.UninstallDate == null ? "-" : Model.UninstallDate.Value.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate);

    /// <summary>
    /// La probabilità spiegata come testo: un numero come «80» non dice nulla a chi lo legge.
    /// </summary>
    public string ConfidenceLabel
    {
        get
        {
            int confidence = Model.Confidence;
            // Thresholds: 80 and above is high, 60 to 79 medium, below 60 low; ConfidenceColor
            // uses the same boundaries and must stay in step with this.
            if (confidence >= 80) return Loc.T("Probabilità alta", "High probability");
            if (confidence >= 60) return Loc.T("Probabilità media", "Medium probability");
            return Loc.T("Probabilità bassa", "Low probability");
        }
    }

    public string ConfidenceColor
    {
        get
        {
            int confidence = Model.Confidence;
            // These are style keys, not colours: "alta", "media" and "bassa" are matched on the
            // view's side.
            if (confidence >= 80) return "alta";
            else if (confidence >= 60) return "media";
            else return "bassa";
        }
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public OrphanCandidateVm(OrphanCandidate m)
    {
        Model = m;
        IsSelected = false;
    }

    private static string FormatBytes(long b) => CleanupService.FormatBytes(b, "-");
}
