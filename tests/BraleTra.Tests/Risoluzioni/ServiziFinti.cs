using BraleTra.Services.Risoluzioni;

namespace BraleTra.Tests.Risoluzioni;

/// <summary>I servizi di Windows in memoria: partono, si fermano e cambiano avvio come chiesto.</summary>
internal sealed class ServiziFinti : IServiziDiWindows
{
    public readonly Dictionary<string, InfoServizio> Servizi = new(StringComparer.OrdinalIgnoreCase);
    public int Cambi, Fermate;

    public ServiziFinti Con(string nome, StatoServizio stato, TipoAvvio avvio)
    {
        Servizi[nome] = new InfoServizio { Nome = nome, NomeVisibile = nome, Esiste = true, Stato = stato, Avvio = avvio };
        return this;
    }

    public InfoServizio Leggi(string nome) => Servizi.TryGetValue(nome, out var s)
        ? new InfoServizio { Nome = s.Nome, NomeVisibile = s.NomeVisibile, Esiste = true, Stato = s.Stato, Avvio = s.Avvio }
        : new InfoServizio { Nome = nome };

    public string NomeInterno(string nomeOVisibile) => Servizi.ContainsKey(nomeOVisibile) ? nomeOVisibile : "";

    public int Avvia(string nome, int secondi)
    {
        var s = Servizi[nome];
        if (s.Avvio == TipoAvvio.Disabilitato) return 1058;
        s.Stato = StatoServizio.InEsecuzione;
        return 0;
    }

    public int Ferma(string nome, int secondi) { Fermate++; Servizi[nome].Stato = StatoServizio.Fermo; return 0; }

    public int ImpostaAvvio(string nome, TipoAvvio tipo) { Cambi++; Servizi[nome].Avvio = tipo; return 0; }

    public List<string> Dipendenti(string nome) => new();

    /// <summary>Un registro delle cure nuovo, in un file tutto suo.</summary>
    public static RegistroCure RegistroNuovo() =>
        new(Path.Combine(Path.GetTempPath(), "braletra-test-" + Guid.NewGuid().ToString("N"), "cure.json"));
}
