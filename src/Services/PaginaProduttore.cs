namespace BraleTra.Services;

/// <summary>Dove scaricare un driver: il produttore, la sua pagina ufficiale (vuota se non se ne conosce una sicura) e cosa cercarci.</summary>
public sealed class PaginaProduttore
{
    public string Nome { get; set; } = "";
    public string Url { get; set; } = "";
    public string DoveCercare { get; set; } = "";
}
