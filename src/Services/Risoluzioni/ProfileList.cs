/*
 * Contract that reads a StatoProfileList by SID and exports, imports, deletes, renames or re-paths
 * entries by name, reporting success as bool.
 */
using Microsoft.Win32;

namespace BraleTra.Services.Risoluzioni;

public interface IProfileList
{
    StatoProfileList Leggi(string sid);
    bool Esporta(string nome, string file);
    bool Importa(string file);
    bool Cancella(string nome);
    bool Rinomina(string da, string a);
    bool Sistema(string nome, string nuovoPercorso);
}
