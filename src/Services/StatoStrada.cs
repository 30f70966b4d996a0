namespace BraleTra.Services;

/// <summary>Lo stato di una strada di copia dei file (il backup di BraleTra, Cronologia file, OneDrive).</summary>
public enum StatoStrada
{
    /// <summary>Non si è potuto leggere: non vuol dire che manchi.</summary>
    NonLetta,
    Assente,
    Presente,
}
