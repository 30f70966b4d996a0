/*
 * Holds how one sentence was read: the recognised intent with its confidence, a runner-up intent
 * and its score, and flags about the sentence's form. Sicura folds confidence and ambiguity into a
 * single yes or no.
 */
using System.Collections.Generic;

namespace BraleTra.Cervello;

/// <summary>Come il cervello ha letto una frase: l'intento riconosciuto e con che sicurezza.</summary>
public sealed class Comprensione
{
    /// <summary>
    /// Stays "fuori-ambito" until an intent is assigned.
    /// </summary>
    public string Intento { get; set; } = "fuori-ambito";
    public double Fiducia { get; set; }
    public double FiduciaAlternativa { get; set; }
    public string Alternativa { get; set; } = "";
    public bool Ambigua { get; set; }
    public List<string> Entita { get; set; } = new();
    public string Periodo { get; set; } = "";

    public string Normalizzato { get; set; } = "";
    public List<string> Indizi { get; set; } = new();

    public string PercheDalContesto { get; set; } = "";

    public TipoFrase Tipo { get; set; }
    public bool Negata { get; set; }

    public bool RiferitaAlPrecedente { get; set; }

    public BraleTra.Cervello.Sintomi.Lettura? DallaForma { get; set; }

    public bool FuoriTema { get; set; }

    /// <summary>
    /// Needs Fiducia of at least 0.55 and no ambiguity: 0.60 with Ambigua false is sure, while 0.90
    /// with Ambigua true is not.
    /// </summary>
    public bool Sicura => Fiducia >= 0.55 && !Ambigua;
    /// <summary>
    /// Gives text such as "spazio (0.72)", with " AMBIGUA/" and the alternative appended only when
    /// Ambigua is set.
    /// </summary>
    public override string ToString() => $"{Intento} ({Fiducia:0.00})" + (Ambigua ? $" AMBIGUA/{Alternativa}" : "");
}
