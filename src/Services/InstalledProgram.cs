using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    // Rappresenta un programma installato trovato dal registro di Windows.
    // Tiene anche le voci rimaste della disinstallazione.
    public class InstalledProgram
    {
        public string Name { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string Version { get; set; } = "";
        public string InstallDate { get; set; } = "";

        // Data d’installazione leggibile: il registro la dà come 20250414; se manca, "-".
        public string InstallatoIl
        {
            get
            {
                DateTime? d = DataDiInstallazione(InstallDate);
                // An unparsable or absent date shows as "-" rather than an empty cell, so the
                // column never looks blank by accident.
                return d?.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate) ?? "-";
            }
        }

        // Dal 20250414 al 14/04/2025 — e se non c'è, null.
        public static DateTime? DataDiInstallazione(string grezza)
        {
            // Null is treated as empty, and surrounding spaces from the registry are ignored
            // before the length check.
            string s = (grezza ?? "").Trim();
            // La passiamo solo se è esattamente una data — dal 20250414 al 14/04/2025.
            if (s.Length == 8 &&
                DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime d))
                return d;
            // Anything other than exactly eight digits forming a real date, such as "2025-04-14"
            // or "20251332", gives null.
            return null;
        }

        // Nomi che finiscono col loro numero di versione: lo stesso numero è già nella
        // colonna apposta, quindi nel nome mostrato si toglie.
        // Il nome nel registro non si tocca mai.
        // Solo in fondo al nome (o prima di una parentesi), e se resta almeno un nome
        // di due caratteri — altrimenti si lascia com'è.
        public string NomeMostrato => NomeSenzaVersione(Name, Version);

        public static string NomeSenzaVersione(string nome, string versione)
        {
            string n = (nome ?? "").Trim();
            if (string.IsNullOrWhiteSpace(versione)) return n;
            // Il numero col suo prefisso, anche se non coincide col registro carattere per carattere.
            string senza = Regex.Replace(n,
                @"\s+(?:version|versione|ver\.?|v)?\s*\d+(?:\.\d+)+(?=\s*(?:\(|$))", "",
                RegexOptions.IgnoreCase).TrimEnd(' ', '-', ',', ':');
            // Example: "7-Zip 23.01" becomes "7-Zip", but "v 2.0" would leave one character, so
            // the untouched trimmed name is kept.
            return senza.Length >= 2 ? senza : n;
        }

        // La versione, leggibile: in italiano «versione 1.39.2».
        public string VersioneTesto =>
            string.IsNullOrWhiteSpace(Version) ? "" : Loc.T("versione {0}", "version {0}", Version.Trim());

        public string InstallLocation { get; set; } = "";
        public string ModifyCommand { get; set; } = "";
        public string RegistryKey { get; set; } = "";

        public bool WindowsInstaller { get; set; }
        public bool FromCurrentUser { get; set; }
        public bool EWebApp { get; set; }
        public string Browser { get; set; } = "";
        public bool EDiWindows { get; set; }
        public bool EAppStore { get; set; }         // app installata dallo Store di Microsoft

        // Il produttore da mostrare.
        public string ProduttoreVisibile =>
            EWebApp ? Loc.T("Web-app di {0}", "{0} web app", Browser)
            : EAppStore ? (Publisher.Length > 0 ? Loc.T("Store · {0}", "Store · {0}", NomiLeggibili.Marchio(Publisher)) : Loc.T("App dello Store", "Store app"))
            : NomiLeggibili.Marchio(Publisher);

        public string ProduttoreCompleto => EWebApp ? ProduttoreVisibile : Publisher;
        public string PackageFullName { get; set; } = "";
        public string DisplayIcon { get; set; } = "";

        ImageSource _icon;
        bool _iconTried;
        public ImageSource IconSource
        {
            get
            {
                // The lookup runs at most once, even when it finds nothing; a null icon is
                // remembered and the fallback symbol is used.
                if (!_iconTried)
                {
                    _iconTried = true;
                    // Store apps try their manifest first; every program then falls back to the
                    // executable or uninstaller icon.
                    _icon = EAppStore ? IconeDelleApp.DalManifesto(InstallLocation) : null;
                    _icon ??= IconExtractor.ForProgram(DisplayIcon, UninstallCommand, InstallLocation);
                }
                return _icon;
            }
        }

        // Simbolo segnaposto quando non si trova un'icona.
        public Wpf.Ui.Controls.SymbolRegular SimboloDiRipiego =>
            IconaDiRipiego.Simbolo(Name);

        public string UninstallCommand { get; set; } = "";
        public string QuietUninstallCommand { get; set; } = "";
        public long EstimatedSize { get; set; }           // in byte

        // Se è un componente che usa BraleTra, con etichetta e motivo.
        public bool UsatoDaBraleTra => ComponentiDiBraleTra.EUnComponente(this);
        public string EtichettaBraleTra => UsatoDaBraleTra ? ComponentiDiBraleTra.Etichetta : "";
        public string PercheBraleTra => UsatoDaBraleTra ? ComponentiDiBraleTra.Perche : "";

        // Voce rimasta nel registro di un programma che non c'è più.
        VoceRimasta _rimasta;
        public VoceRimasta Rimasta
        {
            get => _rimasta;
            set
            {
                _rimasta = value;
                // Una voce rimasta non pesa niente.
                if (value != null) EstimatedSize = 0;
            }
        }
        public bool EVoceRimasta => Rimasta != null;
        public string EtichettaRimasta => Rimasta != null ? Loc.T("Voce rimasta", "Leftover entry") : "";
        public string PercheRimasta => Rimasta?.Motivo ?? "";

        /// <summary>
        /// Zero or a negative size shows as "-".
        /// </summary>
        public string SizeReadable => EstimatedSize > 0 ? CleanupService.FormatBytes(EstimatedSize) : "-";

        // Iniziale del nome, in maiuscolo; "?" se il nome manca.
        public string InitialLetter =>
            string.IsNullOrEmpty(Name) ? "?" : Name.Substring(0, 1).ToUpperInvariant();

        /// <summary>
        /// Empty parts are dropped, so a leftover entry with no publisher reads as just the name
        /// and "-".
        /// </summary>
        public override string ToString() =>
            string.Join(", ", new[] { Name, EtichettaBraleTra, ProduttoreVisibile, SizeReadable }
                .Where(x => !string.IsNullOrEmpty(x)));
    }
}
