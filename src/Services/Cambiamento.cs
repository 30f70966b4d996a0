namespace BraleTra.Services;

// Un cambiamento avvenuto sul PC: un driver o un aggiornamento, con quando è successo.
public sealed record Cambiamento(DateTime Quando, string Tipo, string Nome, string Dispositivo = "",
    string Servizio = "", string Kb = "")
{
    /// <summary>
    /// Values used for Tipo; Dispositivo, Servizio and Kb default to empty when they do not apply.
    /// </summary>
    public const string Driver = "driver";
    public const string Aggiornamento = "aggiornamento";
}
