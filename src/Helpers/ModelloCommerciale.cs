namespace BraleTra.Helpers;

/// <summary>Come si paga BraleTra: non si paga. Il sostegno è facoltativo e non sblocca niente.</summary>
public static class ModelloCommerciale
{
    /// <summary>La frase che lo dice, nella lingua dell'app.</summary>
    public static string Frase => Loc.T("BraleTra è gratuito.", "BraleTra is free.");

    /// <summary>La pagina delle donazioni. Qui non se ne conosce una: vuota, il pulsante resta spento.</summary>
    public static string IndirizzoDonazioni => "";
}
