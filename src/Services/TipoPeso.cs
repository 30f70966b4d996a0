namespace BraleTra.Services;

/// <summary>Che cosa pesa sull'accensione.</summary>
public enum TipoPeso
{
    Programma,
    Servizio,
    Attivita,
    Driver,
    Dispositivo,
    Sistema,
}
