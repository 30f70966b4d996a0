namespace BraleTra.Services.Protezione;

/// <summary>L'esito del controllo d'integrità dell'installazione di BraleTra.</summary>
public sealed class EsitoIntegrita
{
    /// <summary>Il controllo ha trovato file che di sicuro non corrispondono alla versione ufficiale.</summary>
    public bool ManomissioneCerta { get; set; }
}
