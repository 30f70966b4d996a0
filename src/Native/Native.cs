// The namespace BraleTra.Native, which ViewModels/BackupOutcome.cs, Services/Risoluzioni/IMondoVideo.cs
// and Services/Telefono/IStatoDelPc.cs import. None of them uses a name from it: the calls to
// Windows are declared next to the code that makes them.
namespace BraleTra.Native
{
}
