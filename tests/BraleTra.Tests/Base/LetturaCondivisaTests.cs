/*
 * Drives LetturaCondivisa with a fake read and a fake clock. Calls made while a read runs share
 * its task, and Nuova queues one new read behind the running one. SeServe reuses a finished read
 * for 15 seconds.
 */
using BraleTra.Helpers;
using Xunit;

namespace BraleTra.Tests.Base;

public class LetturaCondivisaTests
{
    [Fact]
    public async Task LeChiamateVicineCondividonoLaLetturaELaNuovaAspettaQuellaInCorso()
    {
        int letture = 0;
        var inCorso = new TaskCompletionSource();
        var adesso = new DateTime(2026, 1, 1);
        var lettura = new LetturaCondivisa(() => { letture++; return inCorso.Task; }, TimeSpan.FromSeconds(15), () => adesso);

        var prima = lettura.SeServe();
        Assert.Same(prima, lettura.SeServe());
        var nuova = lettura.Nuova();
        Assert.Same(nuova, lettura.Nuova());
        Assert.Equal(1, letture);

        // The second read uses the new, already completed source. The first is completed only
        // afterwards, which shows that nuova waited for it.
        var finita = inCorso;
        inCorso = new TaskCompletionSource();
        inCorso.SetResult();
        finita.SetResult();
        await nuova;
        Assert.Equal(2, letture);

        adesso = adesso.AddSeconds(10);
        await lettura.SeServe();
        Assert.Equal(2, letture);
        // The first SeServe comes 10 s after the last read, so that read is still fresh. At 20 s
        // it is older than 15 s, so a third read starts.
        adesso = adesso.AddSeconds(10);
        await lettura.SeServe();
        Assert.Equal(3, letture);
    }
}
