/*
 * Holds the fixed metadata of one navigation entry: id, Italian and English titles, icon, group,
 * sort order, page type, optional view model, expert flag and service registration callback. Every
 * value is set once in the constructor and cannot change afterwards.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace BraleTra.Modules;

/// <summary>
/// Static metadata used by the sidebar/navigation host.
/// </summary>
public sealed class ModuleDescriptor
{
    public ModuleDescriptor(
        string id,
        string titleIt,
        string titleEn,
        SymbolRegular icon,
        ModuleGroup group,
        int order,
        Type pageType,
        Type? viewModelType = null,
        bool expertOnly = false,
        Action<IServiceCollection>? registerServices = null)
    {
        Id = id;
        TitleIt = titleIt;
        TitleEn = titleEn;
        Icon = icon;
        Group = group;
        Order = order;
        PageType = pageType;
        ViewModelType = viewModelType;
        ExpertOnly = expertOnly;
        RegisterServices = registerServices;
    }

    public string Id { get; }
    public string TitleIt { get; }
    public string TitleEn { get; }
    public SymbolRegular Icon { get; }
    public ModuleGroup Group { get; }
    public int Order { get; }
    /// <summary>
    /// DestinazioniGuide.Nome finds a module by comparing this type with a page type and takes the
    /// first match in catalog order.
    /// </summary>
    public Type PageType { get; }
    public Type? ViewModelType { get; }
    public bool ExpertOnly { get; }
    public Action<IServiceCollection>? RegisterServices { get; }
}
