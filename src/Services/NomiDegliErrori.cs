/*
 * Turns a Windows event source name into a name a non-technical user can read. Known sources are
 * looked up case-insensitively in a fixed table of Italian and English pairs, passed to Loc.T;
 * unknown ones lose a leading "Microsoft-Windows-" prefix, and a blank source reads as Windows.
 * Conosciuto tells whether a source is in the table.
 */
using System;
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    public static class NomiDegliErrori
    {
        /// <summary>
        /// Several sources share the same pair, such as the two DistributedCOM and Ntfs spellings,
        /// so either spelling gets the same name.
        /// </summary>
        private static readonly Dictionary<string, (string, string)> Noti = new(StringComparer.OrdinalIgnoreCase)
        {
            
            ["Microsoft-Windows-Security-SPP"] = ("Protezione software di Windows", "Windows software protection"),
            ["Microsoft-Windows-TPM-WMI"] = ("Chip di sicurezza del computer", "Computer security chip"),
            ["Microsoft-Windows-WindowsUpdateClient"] = ("Aggiornamenti di Windows", "Windows updates"),
            ["Service Control Manager"] = ("Servizi di Windows", "Windows services"),
            ["DistributedCOM"] = ("Comunicazione fra i componenti di Windows", "Communication between Windows components"),
            ["Microsoft-Windows-DistributedCOM"] = ("Comunicazione fra i componenti di Windows", "Communication between Windows components"),
            ["Microsoft-Windows-Kernel-Power"] = ("Accensione e spegnimento", "Power on and shutdown"),
            ["Microsoft-Windows-WHEA-Logger"] = ("Errori dell'hardware", "Hardware errors"),
            ["BugCheck"] = ("Schermata blu", "Blue screen"),
            ["disk"] = ("Disco", "Disk"),
            ["Ntfs"] = ("Archivio dei file sul disco", "File storage on the disk"),
            ["Microsoft-Windows-Ntfs"] = ("Archivio dei file sul disco", "File storage on the disk"),
            ["volmgr"] = ("Gestione dei dischi", "Disk management"),
            ["Application Error"] = ("Programma che si chiude da solo", "Program that closed unexpectedly"),
            ["Application Hang"] = ("Programma che non risponde", "Program not responding"),
            ["Microsoft-Windows-Time-Service"] = ("Ora di Windows", "Windows time"),
            ["Microsoft-Windows-DNS-Client"] = ("Nomi dei siti in rete", "Network site names"),
            ["Schannel"] = ("Connessioni protette", "Secure connections"),
            ["Microsoft-Windows-Winlogon"] = ("Accesso a Windows", "Windows sign-in"),
            ["Microsoft-Windows-GroupPolicy"] = ("Regole di Windows", "Windows policies"),
            ["Microsoft-Windows-Kernel-General"] = ("Nucleo di Windows", "Windows core"),
            ["EventLog"] = ("Registro eventi", "Event log"),
        };

        public static string Nome(string? sorgente)
        {
            if (string.IsNullOrWhiteSpace(sorgente)) return Loc.T("Windows", "Windows");
            if (Noti.TryGetValue(sorgente.Trim(), out var nome))
                return Loc.T(nome.Item1, nome.Item2);

            string grezzo = sorgente.Trim();
            string prefisso = "Microsoft-Windows-";
            // Example: an unlisted "Microsoft-Windows-Kernel-Boot" gives "Kernel-Boot"; the length
            // check keeps a bare prefix from becoming an empty name.
            if (grezzo.StartsWith(prefisso, StringComparison.OrdinalIgnoreCase) && grezzo.Length > prefisso.Length)
                return grezzo.Substring(prefisso.Length);
            return grezzo;
        }

        /// <summary>
        /// Only a table hit counts; a name obtained by stripping the prefix does not.
        /// </summary>
        public static bool Conosciuto(string? sorgente)
            => !string.IsNullOrWhiteSpace(sorgente) && Noti.ContainsKey(sorgente.Trim());
    }
}
