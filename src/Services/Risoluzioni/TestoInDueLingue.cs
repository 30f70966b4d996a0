using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Il testo di un dottore scritto a partire dall'italiano, <c>"…".T("…", argomenti)</c>: lo stesso di <see cref="Loc.T(string, string, object[])"/>.</summary>
internal static class TestoInDueLingue
{
    public static string T(this string italiano, string inglese, params object[] argomenti) => Loc.T(italiano, inglese, argomenti);
}
