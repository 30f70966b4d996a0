/*
 * Five StatoFaccia states; Fermo is listed first, so it is the default value.
 */
using System.Text.Json;
using System.Windows.Threading;

namespace BraleTra.Views.Controls;

public enum StatoFaccia { Fermo, Ascolta, Misura, Consegna, NonSo }
