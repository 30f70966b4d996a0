namespace BraleTra.Services;

/// <summary>La funzionalità SMB 1.0 di Windows e chi la usa.</summary>
public interface IMondoSmb1
{
    FattiSmb1 Leggi();

    bool Imposta(bool acceso);
}
