namespace BraleTra.Services;

/// <summary>Lo stato della funzionalità SMB 1.0 come lo dice DISM.</summary>
public enum StatoSmb1
{
    NonLetto,
    Acceso,
    Spento,
    SpegnimentoAlRiavvio,
    AccensioneAlRiavvio,
}
