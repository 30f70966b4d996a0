using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Processo in esecuzione, con memoria vera e in percentuale del totale.</summary>
public class ProcessInfo : ObservableObject
{
    private double _memoryMb;
    private double _cpuPercent;

    public string Name { get; set; } = "";
    public int Pid { get; set; }

    public double MemoryMb { get => _memoryMb; set { if (SetProperty(ref _memoryMb, value)) OnPropertyChanged(nameof(MemoryReadable)); } }

    /// <summary>
    /// Starts true, so a new row shows numbers until a measure is known to have failed.
    /// </summary>
    private bool _ritmoMisurato = true;
    public double CpuPercent { get => _cpuPercent; set { if (SetProperty(ref _cpuPercent, value)) OnPropertyChanged(nameof(CpuReadable)); } }

    /// <summary>
    /// KB/s che il processo legge e scrive su disco fra un giro e l’altro.
    /// </summary>
    public double DiscoKbAlSecondo { get => _discoKbAlSecondo; set { if (SetProperty(ref _discoKbAlSecondo, value)) OnPropertyChanged(nameof(DiscoReadable)); } }
    /// <summary>
    /// Per-second rate over the time between two refreshes, e.g. 3072 KB read and written in 2 s
    /// gives 1536 KB/s, shown as "1.5 MB/s".
    /// </summary>
    private double _discoKbAlSecondo;

    /// <summary>
    /// Falso quando la misura non si è potuta fare: meglio scrivere «-» che uno zero finto.
    /// </summary>
    public bool RitmoMisurato { get => _ritmoMisurato; set { if (SetProperty(ref _ritmoMisurato, value)) { OnPropertyChanged(nameof(CpuReadable)); OnPropertyChanged(nameof(DiscoReadable)); } } }

    /// <summary>True se Windows protegge questo processo e non si può chiudere.</summary>
    public bool IsSystemCritical { get; set; }
    public string MotivoSistema { get; set; } = "";

    /// <summary>È di sistema, sia perché Windows non lo lascia chiudere sia perché il motivo lo dice.</summary>
    public bool DiSistema => IsSystemCritical || MotivoSistema.Length > 0;

    public string EtichettaSistema => IsSystemCritical ? Loc.T("Protetto", "Protected")
        : MotivoSistema.Length > 0 ? Loc.T("Sistema", "System") : "";

    /// <summary>Sistema ma non protetto: Explorer, Dwm, Memoria compressa.</summary>
    public bool EtichettaSoloSistema => !IsSystemCritical && MotivoSistema.Length > 0;

    public string PercheEtichetta => IsSystemCritical
        ? Loc.T("Windows non lo lascia chiudere: è un processo critico.", "Windows doesn't let it be closed: it's a critical process.") : MotivoSistema;

    /// <summary>Gruppo per l'elenco annidato: i processi di sistema da una parte, gli altri dall'altra.</summary>
    public string Gruppo => DiSistema ? "sistema" : "utente";

    public string Descrizione { get; set; } = "";
    public string NomeDalFile { get; set; } = "";
    public bool HaDescrizione => Descrizione.Length > 0;
    /// <summary>L'intestazione: prima il nome scritto nel file, poi la descrizione, infine il nome del processo, staccato in parole se è un identificatore.</summary>
    public string Titolo
    {
        get
        {
            var file = (NomeDalFile ?? "").Trim();
            // The file's own name is preferred only if longer than two characters and not an
            // identifier or raw name.
            if (file.Length > 2 && !NomiLeggibili.SembraUnIdentificatore(file) && !NomiLeggibili.EUnNomeCrudo(file))
                return file;
            var elenco = (Descrizione ?? "").Trim();
            // The description is used only if it starts with a capital or a digit, so lowercase
            // tags fall through to the process name.
            if (elenco.Length > 2 && (char.IsUpper(elenco[0]) || char.IsDigit(elenco[0])) && !NomiLeggibili.SembraUnIdentificatore(elenco))
                return elenco;
            // Names with dots, digits or underscores are shown as they are; only plain identifiers
            // are split into words.
            return Name.Contains('.') || !NomiLeggibili.SembraUnIdentificatore(Name) || Name.Any(char.IsDigit) || Name.Contains('_')
                ? Name : NomiLeggibili.StaccaLeParole(Name);
        }
    }
    /// <summary>Il nome del file e la descrizione, se diversi dall’intestazione, uniti in una riga.</summary>
    public string Sottotitolo => string.Join(" · ", new[]
    {
        Titolo != Name ? Name : "",
        string.Equals(Descrizione, Titolo, StringComparison.OrdinalIgnoreCase) ? "" : Descrizione,
    }.Where(s => !string.IsNullOrWhiteSpace(s)));
    public bool HaSottotitolo => Sottotitolo.Length > 0;

    /// <summary>Se è uno dei processi di BraleTra.</summary>
    public bool UsatoDaBraleTra { get; set; }
    public string EtichettaBraleTra => UsatoDaBraleTra ? ComponentiDiBraleTra.Etichetta : "";
    public string PercheBraleTra => UsatoDaBraleTra ? ComponentiDiBraleTra.Perche : "";

    private ImageSource? _icon;
    private bool _iconTried;
    /// <summary>Icona del processo, estratta la prima volta che serve e poi tenuta in memoria.</summary>
    public ImageSource? IconSource
    {
        get
        {
            // The flag is set before extracting, so a path without an icon is tried once and null
            // stays cached.
            if (!_iconTried)
            {
                _iconTried = true;
                _icon = string.IsNullOrEmpty(ExePath) ? null : IconExtractor.ForCommand(ExePath);
            }
            return _icon;
        }
    }
    public string ExePath { get; set; } = "";

    public string MemoryReadable => $"{MemoryMb:0} MB";
    public string CpuReadable => RitmoMisurato ? $"{CpuPercent:0.0}%" : "-";
    public string DiscoReadable => RitmoMisurato
        ? (DiscoKbAlSecondo >= 1024 ? $"{DiscoKbAlSecondo / 1024.0:0.0} MB/s" : $"{DiscoKbAlSecondo:0} KB/s") : "-";
    public string IconLetter => !string.IsNullOrEmpty(Name) ? Name[..1].ToUpperInvariant() : "?";
    /// <summary>Una riga sola, distinguibile a colpo d’occhio: nome, descrizione se c’è, se è di sistema, se è nostro, quanta memoria, quanto processore e quanto disco.</summary>
    public override string ToString() => string.Join(", ", new[]
    {
        Name,
        Descrizione,
        EtichettaSistema,
        EtichettaBraleTra,
        MemoryReadable,
        Loc.T("processore {0}", "processor {0}", CpuReadable),
        Loc.T("disco {0}", "disk {0}", DiscoReadable),
    }.Where(x => !string.IsNullOrEmpty(x)));
}
