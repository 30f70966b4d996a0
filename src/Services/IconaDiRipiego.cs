using Wpf.Ui.Controls;

namespace BraleTra.Services;

/// <summary>Il simbolo da mostrare al posto dell'icona di un programma che non ne ha una: scelto dalle parole del nome.</summary>
public static class IconaDiRipiego
{
    /// <summary>
    /// Rules are tried top to bottom and the first match wins. A name with "edge" and "driver" gets
    /// Globe24 because the browser rule comes first. Words match as substrings, so "gioc" covers
    /// "giochi" and "gioco".
    /// </summary>
    private static readonly (string[] Parole, SymbolRegular Simbolo)[] Regole =
    {
        (new[] { "browser", "chrome", "edge", "firefox", "opera", "brave", "vivaldi" }, SymbolRegular.Globe24),
        (new[] { "game", "gioc", "steam", "epic", "xbox", "ubisoft", "origin", "battle.net" }, SymbolRegular.Games24),
        (new[] { "chat", "teams", "discord", "slack", "skype", "whatsapp", "telegram", "zoom" }, SymbolRegular.Chat24),
        (new[] { "update", "aggiorn", "updater" }, SymbolRegular.ArrowSync24),
        (new[] { "driver", "nvidia", "intel", "amd", "realtek", "chipset" }, SymbolRegular.DeveloperBoard24),
        (new[] { "antivirus", "defender", "security", "sicurezza", "vpn" }, SymbolRegular.Shield24),
        (new[] { "print", "stamp", "scanner" }, SymbolRegular.Print24),
        (new[] { "office", "word", "excel", "pdf", "reader", "acrobat" }, SymbolRegular.Document24),
        (new[] { "photo", "foto", "image", "immagin" }, SymbolRegular.Image24),
        (new[] { "phone", "telefon", "mobile" }, SymbolRegular.Phone24),
    };

    public static SymbolRegular Simbolo(string? nome)
    {
        // Null becomes empty, matches nothing and falls back to Apps24. Names are lowercased, so
        // every word in Regole must be lowercase.
        var n = (nome ?? "").ToLowerInvariant();
        foreach (var (parole, simbolo) in Regole)
            if (parole.Any(n.Contains)) return simbolo;
        return SymbolRegular.Apps24;
    }
}
