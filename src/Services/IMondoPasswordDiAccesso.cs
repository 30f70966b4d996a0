namespace BraleTra.Services;

/// <summary>L'accesso automatico di Windows, con la password scritta in chiaro nel registro.</summary>
public interface IMondoPasswordDiAccesso
{
    FattiPasswordDiAccesso Leggi();

    bool TogliLaPasswordInChiaro();
}
