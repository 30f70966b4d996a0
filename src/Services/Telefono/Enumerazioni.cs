/*
 * Choices to ignore, refuse or run, plus six FaseAbbinamento stages.
 */
namespace BraleTra.Services.Telefono;

public enum CosaFare { Ignora, Rifiuta, Esegui }

public enum FaseAbbinamento { Attesa, Unito, DaConfermare, Scaduto, NonValido, SenzaRete }
