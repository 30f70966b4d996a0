using System.Diagnostics;

namespace BraleTra.Services.Protezione;

/// <summary>Legge adesso i segnali di analisi.</summary>
public static class SegnaliDiAnalisi
{
    public static RilevamentoAnalisi Guarda() => new() { DebuggerAgganciato = Debugger.IsAttached };
}
