namespace BraleTra.Modules;

/// <summary>
/// Un modulo in più per il menu: ogni classe concreta che lo implementa, con un costruttore
/// senza parametri, viene trovata da <see cref="ModuleCatalog"/> e si descrive da sé.
/// </summary>
public interface ITurboModule
{
    /// <summary>La voce del menu di questo modulo, o null per non aggiungerne.</summary>
    ModuleDescriptor? Describe();
}
