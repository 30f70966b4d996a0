namespace BraleTra.Services;

/// <summary>Il desktop remoto e l'assistenza remota: come sono, e come si accendono o spengono.</summary>
public interface IMondoAccessoRemoto
{
    FattiAccessoRemoto Leggi();

    /// <summary>Un valore null lascia com'è quella parte.</summary>
    bool Imposta(bool? desktopRemoto, bool? assistenza);
}
