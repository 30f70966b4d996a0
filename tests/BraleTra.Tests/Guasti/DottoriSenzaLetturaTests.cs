using System.IO;
using System.Reflection;
using BraleTra.Services.Risoluzioni;
using Xunit;

namespace BraleTra.Tests.Guasti;

/// <summary>Un mondo in cui ogni chiamata fallisce.</summary>
public class MondoCheFallisce : DispatchProxy
{
    public static T Nuovo<T>() where T : class => Create<T, MondoCheFallisce>();
    // Vero says which services these are (not the real ones), it reads nothing.
    protected override object? Invoke(MethodInfo? metodo, object?[]? argomenti)
        => metodo!.Name == "get_Vero" ? false : throw new IOException("non si legge");
}

/// <summary>Quando niente si legge, i dottori non dicono «a posto».</summary>
public class DottoriSenzaLetturaTests
{
    [Fact]
    public void NienteLettoNonEAPosto()
    {
        var windows = MondoCheFallisce.Nuovo<IServiziDiWindows>();
        var cure = new CuraServizi(windows);
        var diagnosi = new DiagnosiGuaio[]
        {
            new DottoreOra(windows, MondoCheFallisce.Nuovo<IMondoOra>(), cure, null).Rileva(),
            new DottoreSospensione(MondoCheFallisce.Nuovo<IMondoSospensione>(), cure, null).Rileva(),
            new DottoreStore(windows, MondoCheFallisce.Nuovo<IMondoStore>(), cure, null, Path.GetTempPath()).Rileva(),
            new DottoreSpazioNascosto(MondoCheFallisce.Nuovo<IMondoSpazioNascosto>()).Rileva(),
        };
        Assert.All(diagnosi, d => Assert.False(d.Letta || d.APosto));
    }
}
