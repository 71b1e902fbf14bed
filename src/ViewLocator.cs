/*
 * Resolves a view for each view model by swapping "ViewModel" for "View" in its full type name and
 * creating that type by reflection, falling back to a placeholder view or a "View not found" text
 * block.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using SelsaRa.App.ViewModels;
using SelsaRa.App.Views;

namespace SelsaRa.App;

public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;
        
        // Maps by naming convention, e.g. SelsaRa.App.ViewModels.FooViewModel to
        // SelsaRa.App.Views.FooView; the view must have a public parameterless constructor.
        var name = param.GetType().FullName!.Replace("ViewModel", "View");
        // Type.GetType without an assembly name searches only this assembly and the core library,
        // so views defined elsewhere reach the fallbacks.
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }

        if (param is PlaceholderViewModel)
        {
            return new PlaceholderView();
        }

        return new TextBlock { Text = "View not found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
