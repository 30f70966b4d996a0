/*
 * A user control with no logic of its own beyond loading its XAML content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BraleTra.Controls;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views;

public partial class PannelloLavoro : UserControl
{
    public PannelloLavoro()
    {
        InitializeComponent();
    }

}
