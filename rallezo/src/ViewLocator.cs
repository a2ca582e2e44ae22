/*
 * Maps a view model instance to a new control. It turns the type's full name into a view type name
 * and creates that type by reflection. Match accepts only ViewModelBase instances. Build never
 * throws for a missing view: it returns a text block naming what it looked for. Every call creates
 * a fresh control.
 */
using System;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using rallezo.ViewModels;

namespace rallezo;

/// <summary>
/// Resolves each view by naming convention: <c>SomeViewModel</c> is rendered
/// by <c>SomeView</c> in the corresponding <c>Views</c> namespace.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    public bool SupportsRecycling => false;

    public Control Build(object? data)
    {
        if (data is null)
        {
            return new TextBlock { Text = "Not Found" };
        }

        var viewModelType = data.GetType();
        // Generic view models are looked up through their open definition, whose Name still
        // carries the arity suffix stripped below.
        var viewModelDefinition = viewModelType.IsGenericType
            ? viewModelType.GetGenericTypeDefinition()
            : viewModelType;

        var viewModelNamespace = viewModelDefinition.Namespace;
        var viewNameBase = viewModelDefinition.Name;

        var backtickIndex = viewNameBase.IndexOf('`');
        if (backtickIndex >= 0)
        {
            viewNameBase = viewNameBase[..backtickIndex];
        }

        // Every occurrence is replaced. For example, rallezo.ViewModels.DocViewModel`1 gives
        // DocViewModel, then DocView, then rallezo.ViewModels.DocView, and the namespace swap
        // below yields rallezo.Views.DocView.
        var viewName = viewNameBase.Replace("ViewModel", "View");

        var qualifiedName = viewModelNamespace is null
            ? viewName
            : $"{viewModelNamespace}.{viewName}";

        qualifiedName = qualifiedName.Replace(".ViewModels.", ".Views.");

        var controlType = FindTypeInAssemblies(
                              qualifiedName,
                              viewModelType.Assembly)
                          ?? FindTypeInAssemblies(
                              qualifiedName,
                              Assembly.GetEntryAssembly());

        if (controlType is null)
        {
            return new TextBlock { Text = "Not Found: " + qualifiedName };
        }

        // Needs a public parameterless constructor; a matching type that is not a Control fails
        // this cast.
        return (Control)Activator.CreateInstance(controlType)!;
    }

    public bool Match(object? data) => data is ViewModelBase;

    /// <summary>
    /// The search order is the view model's assembly, then the entry assembly, then every loaded
    /// assembly. Null entries are skipped, names are case-sensitive, and the first match wins.
    /// </summary>
    private static Type? FindTypeInAssemblies(string fullName, params Assembly?[] assemblies)
    {
        foreach (var assembly in assemblies.Where(assembly => assembly is not null))
        {
            var type = assembly!.GetType(fullName, throwOnError: false, ignoreCase: false);
            if (type is not null)
            {
                return type;
            }
        }

        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var type = assembly.GetType(fullName, throwOnError: false, ignoreCase: false);
            if (type is not null)
            {
                return type;
            }
        }

        return null;
    }
}
