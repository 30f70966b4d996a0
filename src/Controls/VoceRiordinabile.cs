namespace BraleTra.Controls;

/// <summary>
/// Una sezione riordinabile come la vede una pagina di impostazioni: una chiave
/// stabile, il titolo già tradotto nella lingua corrente e se si può nascondere.
/// </summary>
public sealed record VoceRiordinabile(string Chiave, string Titolo, bool Nascondibile = true);
