// The namespace BraleTra.Interop, which Views/DashboardPage.xaml.cs imports. It uses no name from
// it: the calls to Windows are declared next to the code that makes them.
namespace BraleTra.Interop
{
}
