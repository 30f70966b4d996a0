/*
 * Sends several English questions to a MotoreCervello built with in-memory profile and action
 * stores and a null first argument. It checks only that each answer has text that is not blank.
 */
using BraleTra.Cervello;
using BraleTra.Cervello.Momento;
using Xunit;

namespace BraleTra.Tests.Guasti;

/// <summary>Le domande in inglese hanno una risposta, non un errore.</summary>
public class DomandeInIngleseTests
{
    /// <summary>
    /// Each InlineData runs as a separate case, so one failing question does not hide the others.
    /// </summary>
    [Theory]
    [InlineData("what is 15 times 4")]
    [InlineData("how much free space do I have?")]
    [InlineData("clean the disk")]
    [InlineData("how do I make a restore point?")]
    [InlineData("is my disk full?")]
    public void UnaDomandaInIngleseHaRisposta(string domanda)
    {
        var r = new MotoreCervello(null, new ArchivioProfiloMemoria(), new RegistroAzioniMemoria()).Ascolta(domanda);
        Assert.False(string.IsNullOrWhiteSpace(r.Testo));
    }
}
