using System.IO;

namespace BraleTra.Services;

/// <summary>Quali dischi tengono delle copie: quella di BraleTra e quella del programma che protegge i dati.</summary>
public static class DiscoDeiBackup
{
    /// <summary>Che copie tiene un disco.</summary>
    public sealed class Contenuto
    {
        public bool BraleTra { get; set; }
        public bool Altro { get; set; }
    }

    /// <summary>Per ogni disco (lettera) con delle copie, che copie tiene.</summary>
    public static IDictionary<string, Contenuto> Elenco(IEnumerable<string>? dischi, string? destinazioneBraleTra, string? destinazioneAltro)
    {
        var fuori = new Dictionary<string, Contenuto>(StringComparer.OrdinalIgnoreCase);
        var braletra = CopiaDiSalvataggio.LetteraDi(destinazioneBraleTra);
        var altro = CopiaDiSalvataggio.LetteraDi(destinazioneAltro);
        foreach (var d in dischi ?? Enumerable.Empty<string>())
        {
            var l = CopiaDiSalvataggio.LetteraDi(d);
            if (l.Length == 0) continue;
            bool suo = string.Equals(l, braletra, StringComparison.OrdinalIgnoreCase);
            bool dellAltro = string.Equals(l, altro, StringComparison.OrdinalIgnoreCase);
            if (suo || dellAltro) fuori[d] = new Contenuto { BraleTra = suo, Altro = dellAltro };
        }
        return fuori;
    }
}
