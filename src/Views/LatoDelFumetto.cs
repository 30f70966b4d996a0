/*
 * Four sides: below, above, right and left; Sotto comes first, so it is the default.
 */
namespace BraleTra.Views;

public enum LatoDelFumetto { Sotto, Sopra, Destra, Sinistra }
