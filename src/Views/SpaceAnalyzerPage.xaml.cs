/*
 * Gives the page the analyzer view model and gives SezioneCresce the growth view model. Each
 * Loaded loads growth data, then marks the analyzer visible and awaits its arrival step; Unloaded
 * clears that flag. Load exceptions are swallowed.
 */
using System;
using BraleTra.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace BraleTra.Views;

public partial class SpaceAnalyzerPage : Page
{
    public SpaceAnalyzerPage()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<SpaceAnalyzerViewModel>();
        var cresce=App.Services.GetRequiredService<CosaCresceViewModel>();
        SezioneCresce.DataContext=cresce;
        Loaded+=async(_,_)=>{try{await cresce.CaricaAsync();}catch(Exception){}};
        Loaded+=async(_,_)=>{try{if(DataContext is SpaceAnalyzerViewModel vm){vm.AVista=true;await vm.AllArrivoAsync();}}catch(Exception){}};
        Unloaded+=(_,_)=>{if(DataContext is SpaceAnalyzerViewModel vm)vm.AVista=false;};
    }
}
