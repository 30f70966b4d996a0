using System.Windows.Controls;
namespace BraleTra.Views;
public partial class AutomationCardControl : UserControl { public AutomationCardControl() => InitializeComponent(); }
