using System.Collections.Generic;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Le letture fatte da poco, che un controllo successivo riusa invece di rifarle: le diagnosi dei
/// dottori (per tipo), le letture con un nome, l'integrità di Windows. Una lettura resta nuova per
/// <see cref="TempoDiUnaLettura"/>, che è anche il tempo che ha per rispondere; chi non ha risposto
/// non si riprova finché le letture non si dimenticano. Dimenticarle apre un giro nuovo: una
/// lettura cominciata nel giro di prima non si ricorda più.
/// </summary>
public static class LettureRecenti
{
    private static readonly object Serratura = new();
    private static readonly Dictionary<string, (object Valore, DateTime Quando)> _lette = new();
    private static readonly Dictionary<string, DateTime> _nonRisposto = new(StringComparer.OrdinalIgnoreCase);
    private static long _giro;

    /// <summary>Quanto dura un giro di letture, e quindi quanto una lettura resta nuova.</summary>
    public static TimeSpan TempoDiUnaLettura { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Il tempo, più breve, delle letture che partono quando una non ha già risposto: Windows è bloccato.</summary>
    public static TimeSpan TempoDopoUnBlocco { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Il giro in corso; cambia a ogni <see cref="Dimentica"/>.</summary>
    public static long Giro { get { lock (Serratura) return _giro; } }

    /// <summary>Dimentica le letture e chi non ha risposto: il giro che comincia legge tutto da capo.</summary>
    public static void Dimentica()
    {
        lock (Serratura)
        {
            _lette.Clear();
            _nonRisposto.Clear();
            _giro++;
        }
    }

    /// <summary>Ricorda una diagnosi, per il suo tipo, se il giro in cui è cominciata è ancora quello in corso.</summary>
    public static void Ricorda<T>(T? esito, long giro) where T : class
    {
        if (esito == null) return;
        lock (Serratura)
        {
            if (giro != _giro) return;
            _lette[Chiave(esito.GetType())] = (esito, DateTime.UtcNow);
        }
    }

    /// <summary>La diagnosi di questo tipo letta da poco, altrimenti letta adesso (e ricordata).</summary>
    public static T? Usa<T>(Func<T?> leggi) where T : class
    {
        if (Nuova(Chiave(typeof(T))) is T ricordata) return ricordata;
        long giro = Giro;
        var letta = leggi();
        Ricorda(letta, giro);
        return letta;
    }

    /// <summary>La lettura con questo nome fatta da poco, altrimenti fatta adesso (e ricordata).</summary>
    public static T Ricordata<T>(string nome, Func<T> leggi)
    {
        if (Nuova("nome:" + nome) is T ricordata) return ricordata;
        long giro = Giro;
        var letta = leggi();
        if (letta != null)
            lock (Serratura)
                if (giro == _giro) _lette["nome:" + nome] = (letta, DateTime.UtcNow);
        return letta;
    }

    /// <summary>Il controllo rapido dell'integrità di Windows, riusato finché è nuovo; uno non riuscito non si ricorda.</summary>
    public static EsitoIntegrita IntegritaRecente(IntegritaWindows integrita)
    {
        if (Nuova("integrita") is EsitoIntegrita ricordato) return ricordato;
        long giro = Giro;
        var esito = integrita.VerificaRapida();
        if (esito.Stato != StatoIntegrita.NonLetto)
            lock (Serratura)
                if (giro == _giro) _lette["integrita"] = (esito, DateTime.UtcNow);
        return esito;
    }

    /// <summary>Segna che una lettura non ha risposto in tempo.</summary>
    public static void NonRisponde(string nome)
    {
        lock (Serratura) _nonRisposto[nome ?? ""] = DateTime.UtcNow;
    }

    /// <summary>La lettura non ha risposto di recente (entro dieci giri).</summary>
    public static bool HaNonRisposto(string nome)
    {
        lock (Serratura)
            return _nonRisposto.TryGetValue(nome ?? "", out var quando) && DateTime.UtcNow - quando < TempoDiUnaLettura * 10;
    }

    private static string Chiave(Type tipo) => "tipo:" + tipo.FullName;

    private static object? Nuova(string chiave)
    {
        lock (Serratura)
            return _lette.TryGetValue(chiave, out var l) && DateTime.UtcNow - l.Quando < TempoDiUnaLettura ? l.Valore : null;
    }
}
