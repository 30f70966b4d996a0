namespace BraleTra.Services;

/// <summary>L'ultima copia di salvataggio riuscita, come la ricorda <c>salvataggio.json</c>.</summary>
public sealed class UltimoSalvataggio
{
    public DateTime QuandoUtc { get; set; }
    public int FileSalvati { get; set; }
    public int FileMancanti { get; set; }
    public bool Completa { get; set; }
    public string Dove { get; set; } = "";
}
