namespace BraleTra.Cervello;

/// <summary>
/// Programmi che BraleTra non deve mai disabilitare né fermare all'avvio:
/// antivirus, difese, strumenti di assistenza remota, VPN, driver e dispositivi,
/// sincronizzazione dei file. Spegnere il software di protezione o quello per gestire
/// un PC da remoto farebbe più male che bene.
/// </summary>
internal static class ProgrammiDaNonToccare
{
    /// <summary>Frammenti da cercare nel nome o nella descrizione del processo o dell'elemento d'avvio, già in minuscolo.</summary>
    static readonly string[] Frammenti =
    {
        // Protezione e difesa
        "defender", "security", "antivirus", "antimalware", "msmpeng", "malware", "firewall", "endpoint", "deep instinct", "sophos", "kaspersky", "eset",
        "bitdefender", "mcafee", "norton", "trend micro", "crowdstrike", "sentinel", "cylance", "webroot", "avast", "avg",

        // Gestione remota e assistenza ai PC
        "rmm", "remote", "teamviewer", "anydesk", "screenconnect", "connectwise", "logmein", "kaseya", "atera", "datto", "vnc",
        "intune", "sccm", "ninja",

        // VPN e sicurezza di rete
        "vpn", "zerotier", "fortinet", "globalprotect", "wireguard", "cisco",

        // Driver e dispositivi: toccarli può far perdere l'audio, la grafica o il mouse
        "driver", "realtek", "synaptics", "intel", "nvidia", "amd", "audio", "graphics", "touchpad",

        // Sincronizzazione dei file
        "onedrive", "google drive", "dropbox"
    };

    /// <summary>Frammenti della sincronizzazione (OneDrive, Google Drive, Dropbox) che non proteggono un nome quando questo parla di aggiornamento.</summary>
    static readonly string[] Sincronizzazioni = { "onedrive", "google drive", "dropbox" };

    /// <summary>
    /// Vero se il nome è vuoto o se, già in minuscolo, contiene uno dei frammenti da non toccare.
    /// Un frammento della sincronizzazione non conta se il nome contiene anche "update" o "aggiorn":
    /// il solo aggiornamento di OneDrive, Google Drive o Dropbox si può quindi disattivare.
    /// </summary>
    public static bool Vale(string nome)
    {
        // An empty or blank name counts as protected, so an entry with no readable name is never
        // disabled.
        if (string.IsNullOrWhiteSpace(nome)) return true;

        // Every fragment is already lower case, so lowering the name once makes the search
        // case-insensitive without a culture-dependent comparison.
        var chiave = nome.ToLowerInvariant();
        bool aggiornamento = chiave.Contains("update", System.StringComparison.Ordinal) || chiave.Contains("aggiorn", System.StringComparison.Ordinal);

        foreach (var frammento in Frammenti)
        {
            if (!chiave.Contains(frammento, System.StringComparison.Ordinal)) continue;

            // A sync fragment gives no protection when the name also mentions an update, so
            // "OneDrive Update" can be disabled; any other fragment in the same name still
            // protects it.
            if (aggiornamento && System.Array.IndexOf(Sincronizzazioni, frammento) >= 0) continue;

            return true;
        }

        // Nothing matched: the entry may be disabled. Short fragments such as "amd", "avg" or
        // "eset" match inside longer words too, so the list errs towards protecting.
        return false;
    }
}
