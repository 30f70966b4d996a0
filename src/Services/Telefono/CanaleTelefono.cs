using System;

namespace BraleTra.Services.Telefono;

/// <summary>
/// Il canale del telefono: l'avviso lo manda il ponte e il telefono lo mostra.
/// </summary>
public sealed class CanaleTelefono : ICanaleAvvisi
{
    private readonly PonteTelefono _ponte;

    public CanaleTelefono(PonteTelefono ponte)
    {
        _ponte = ponte;
    }

    public string Nome => "telefono";

    /// <summary>Attivo se il ponte può avvisare.</summary>
    public bool Attivo
    {
        get
        {
            // Any exception from the bridge counts as not active.
            try { return _ponte.PuoAvvisare; }
            catch { return false; }
        }
    }

    public bool Invia(AvvisoDaMostrare avviso, Action quandoCliccato)
    {
        if (avviso == null) return false;
        try
        {
            // lo stesso stato degli avvisi che vede il PC
            var stato = StatoDelPcVero.StatoDegliAvvisiPerIlTelefono(avviso);
            // la pagina dell'app a cui rimanda l'avviso
            var calda = StatoDelPcVero.AreaDellaVoce(avviso.Pagina ?? avviso.Tipo.ToString());
            bool ok;
            // The alert waits at most 25000 ms; it counts as sent only if it finished in time and
            // the bridge reported success.
            return Helpers.LavoroLasciato.Entro(
                _ponte.Avviso(avviso.Tipo.ToString().ToLowerInvariant(), avviso.Titolo,
                    avviso.Testo, stato, calda, null),
                25000, "avviso al telefono", out ok) && ok;
        }
        catch { return false; }
    }
}
