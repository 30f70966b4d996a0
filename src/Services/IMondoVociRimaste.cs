namespace BraleTra.Services;

/// <summary>Quello che serve per riconoscere e togliere le voci rimaste di programmi che non ci sono più.</summary>
public interface IMondoVociRimaste
{
    List<InstalledProgram> Programmi();

    bool FileEsiste(string percorso);

    bool CartellaEsiste(string percorso);

    /// <summary>Esporta la chiave in un file .reg: vero solo se il file c'è e non è vuoto.</summary>
    bool Esporta(string chiaveCompleta, string file);

    bool Togli(bool dellUtente, string sottochiave);

    bool Importa(string file);

    bool VoceEsiste(bool dellUtente, string sottochiave);
}
