using System.Threading.Tasks;

namespace BraleTra.Services.Telefono;

/// <summary>
/// I dati del PC per il ponte, presi dai posti veri di BraleTra.
/// </summary>
public sealed class IdentitaPerPonteVera : IIdentitaPerPonte
{
    public string Codice => CodicePc.Confermato;
    public Task<string> AssicuraCodice() => CodicePc.AssicuraAsync();
    public Task<string> CambiaCodice() => CodicePc.CambiaAsync();
    /// <summary>
    /// A missing version text becomes an empty string, so callers never see null.
    /// </summary>
    public string Versione => AppUpdateService.CurrentVersionText ?? "";
}
