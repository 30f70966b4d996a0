using System;
using System.Diagnostics;

namespace BraleTra.Helpers;

/// <summary>
/// L'avanzamento di un lavoro fatto di tanti pezzi piccoli, riferito al più una volta ogni tanti
/// millisecondi: chi lo mostra riceve il nome dell'ultimo pezzo e quanti pezzi si sono fatti
/// dall'ultima volta. Si può chiamare da più fili insieme.
/// </summary>
public sealed class AvanzamentoLimitato
{
    private readonly Action<string, int>? _passo;
    private readonly long _ogniMs;
    private readonly Stopwatch _orologio = Stopwatch.StartNew();
    private readonly object _chiave = new();
    private long _ultimaVolta = long.MinValue;
    private int _daDire;
    private string? _ultimo;

    public AvanzamentoLimitato(Action<string, int>? passo, int ogniMillisecondi = 100)
    {
        _passo = passo;
        _ogniMs = Math.Max(0, ogniMillisecondi);
    }

    /// <summary>Conta <paramref name="quanti"/> pezzi fatti, l'ultimo col nome dato (null: senza nome).</summary>
    public void Aggiungi(string? nome = null, int quanti = 1)
    {
        if (_passo == null) return;
        string? daDireNome;
        int daDire;
        lock (_chiave)
        {
            _daDire += quanti;
            _ultimo = nome;
            long ora = _orologio.ElapsedMilliseconds;
            if (_ultimaVolta != long.MinValue && ora - _ultimaVolta < _ogniMs) return;
            _ultimaVolta = ora;
            daDire = _daDire; daDireNome = _ultimo;
            _daDire = 0;
        }
        _passo(daDireNome!, daDire);
    }

    /// <summary>Riferisce i pezzi contati e non ancora detti.</summary>
    public void Svuota()
    {
        if (_passo == null) return;
        string? nome;
        int daDire;
        lock (_chiave)
        {
            if (_daDire == 0) return;
            daDire = _daDire; nome = _ultimo;
            _daDire = 0;
            _ultimaVolta = _orologio.ElapsedMilliseconds;
        }
        _passo(nome!, daDire);
    }
}
