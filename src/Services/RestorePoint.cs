using System;
using System.Windows;
using BraleTra.Helpers;
using Wpf.Ui.Controls;

// Uno dei punti di ripristino che Windows tiene da parte.
//
// Il tipo arriva da Windows come codice (RestorePointType) e qui diventa una frase leggibile. Chi ha
// creato il punto si deduce prima dalla Description (i punti BraleTra si riconoscono da come iniziano)
// e poi dal tipo; l'icona segue chi l'ha creato, cosi' un punto BraleTra e' riconoscibile a colpo
// d'occhio tra quelli di Windows.
namespace BraleTra.Services;

public class RestorePoint
{
    public int SequenceNumber { get; set; }

    public DateTime CreationTime { get; set; }

    public string TipoLeggibile
    {
        get
        {
            // Unknown, empty or null codes all read as a system checkpoint.
            string codice = (RestorePointType ?? "").Trim();
            return codice switch
            {
                "0" => Loc.T("Installazione di un programma", "Application install"),
                "1" => Loc.T("Disinstallazione di un programma", "Application uninstall"),
                "6" => Loc.T("Per annullare un ripristino", "To undo a restore"),
                "10" => Loc.T("Installazione di un driver", "Device driver install"),
                "12" => Loc.T("Modifica alle impostazioni", "Settings change"),
                "13" => Loc.T("Annullamento di un'operazione", "Canceled operation"),
                "17" => Loc.T("Aggiornamento di Windows", "Windows update"),
                _ => Loc.T("Punto di sistema", "System checkpoint")
            };
        }
    }

    // CHI l'ha creato: se la Description inizia come quelle dei punti BraleTra, e' BraleTra;
    // altrimenti lo dice il TIPO (aggiornamento di Windows, un programma o Windows stesso).
    public string CreatoDa
    {
        get
        {
            // Description prefixes win over the type code, so a BraleTra point is never labelled
            // by its Windows type.
            string descrizione = (Description ?? "").Trim();
            if (descrizione.StartsWith("BraleTra", StringComparison.OrdinalIgnoreCase)
                || descrizione.StartsWith("Pre-intervento", StringComparison.OrdinalIgnoreCase)
                || descrizione.StartsWith("Pre-maintenance", StringComparison.OrdinalIgnoreCase))
            {
                return "BraleTra";
            }

            string codice = (RestorePointType ?? "").Trim();
            return codice switch
            {
                "17" => "Windows Update",
                "0" or "1" or "10" => Loc.T("Un programma", "A program"),
                _ => "Windows"
            };
        }
    }

    // PERCHE' e' stato fatto, come lo saprebbe un principiante. Se il nome mostrato e' gia' il tipo,
    // o se il punto e' di BraleTra, ritorna vuoto: la stessa frase non compare due volte.
    public string Motivo
    {
        get
        {
            // Returns the type only when it adds something: never for BraleTra points, and never
            // when the shown name already is that same type sentence.
            if (!string.Equals(CreatoDa, "BraleTra", StringComparison.Ordinal)
                && !string.Equals(DescrizioneDaMostrare, TipoLeggibile, StringComparison.Ordinal))
            {
                return TipoLeggibile;
            }

            return "";
        }
    }

    // Il nome "pulito" da mostrare: senza il "chi l'ha creato - " in testa, che si ripeterebbe
    // accanto a CreatoDa.
    public string DescrizioneDaMostrare
    {
        get
        {
            string descrizione = (Description ?? "").Trim();
            string creatoDa = CreatoDa;
            // A missing description, or one that only repeats the creator, would say the same
            // thing twice, so a generic name or the type is shown instead.
            if (descrizione.Length == 0 || string.Equals(descrizione, creatoDa, StringComparison.OrdinalIgnoreCase))
            {
                // Senza una descrizione sua: si mostra il tipo, non lo stesso nome letto una
                // seconda volta mentre si parla di chi l'ha fatto.
                return string.Equals(creatoDa, "BraleTra", StringComparison.Ordinal)
                    ? Loc.T("Punto di ripristino", "Restore point")
                    : TipoLeggibile;
            }

            // Drops a leading creator name followed by " - "; the 3 is the length of that
            // separator. For "Windows - Backup" the result is "Backup".
            if (descrizione.StartsWith(creatoDa + " - ", StringComparison.OrdinalIgnoreCase))
            {
                return descrizione.Substring(creatoDa.Length + 3).Trim();
            }

            return descrizione;
        }
    }

    public bool CreatoDaBraleTra => EBraleTra(CreatoDa);

    public static bool EBraleTra(string creatoDa) => string.Equals(creatoDa, "BraleTra", StringComparison.Ordinal);

    /// <summary>
    /// The names matched here must stay identical to the strings CreatoDa returns; any other
    /// creator, such as a translated program label, falls to the apps icon.
    /// </summary>
    public SymbolRegular IconaCreatoDa => CreatoDa switch
    {
        "BraleTra" => SymbolRegular.Hammer24,
        "Windows Update" => SymbolRegular.ArrowUpload24,
        "Windows" => SymbolRegular.Window24,
        _ => SymbolRegular.Apps24
    };

    public string Description { get; set; } = "";

    public string RestorePointType { get; set; } = "";

    public string EtaText { get; set; } = "";

    // Il nome letto dallo screen reader per il pulsante che riporta a questo punto.
    public string NomeTornaAQuestoPunto => Loc.T(
        "Torna a questo punto: {0}, del {1}",
        "Go back to this point: {0}, from {1}",
        Description, TimeReadable);

    public override string ToString()
    {
        return (Description ?? "") + ", " + CreatoDa + ", " + TimeReadable;
    }

    /// <summary>
    /// The format goes through Loc.FormatoData, so the order of day and month can differ from the
    /// literal pattern.
    /// </summary>
    public string TimeReadable => CreationTime.ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate);

    public bool IsPiuRecente { get; set; }

    public string TypeReadable => TipoLeggibile;
}
