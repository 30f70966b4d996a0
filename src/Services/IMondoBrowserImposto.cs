namespace BraleTra.Services;

/// <summary>Le politiche dei browser che impongono estensioni, ricerca e pagine iniziali.</summary>
public interface IMondoBrowserImposto
{
    FattiBrowserImposto Leggi();

    /// <summary>Toglie proprio quei criteri, e nient'altro sotto le loro chiavi.</summary>
    bool Togli(IEnumerable<CriterioBrowser> criteri);

    /// <summary>Rimette i criteri tolti, ognuno nella sua radice.</summary>
    bool Rimetti(IEnumerable<CriterioBrowser> criteri);
}
