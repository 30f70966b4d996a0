namespace BraleTra.Services;

/// <summary>
/// Il servizio che ServiceConfig registra con questo nome. Nessun file del programma gli chiede
/// qualcosa: esiste perché la registrazione stia in piedi, senza membri da inventare.
/// </summary>
public sealed class AttivazioneService
{
}
