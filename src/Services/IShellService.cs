using System.Windows.Controls;

namespace BraleTra.Services;

/// <summary>I comandi che le pagine danno alla finestra principale.</summary>
public interface IShellService
{
    /// <summary>Il punteggio del computer nella barra della finestra.</summary>
    void SetSystemStatus(int score);

    /// <summary>Riapplica la modalità di visualizzazione scelta nelle impostazioni.</summary>
    void ApplyMode();

    /// <summary>La pagina di quel tipo, la stessa che mostra la finestra; null se il tipo manca.</summary>
    Page GetOrCreatePage(Type pageType);
}
