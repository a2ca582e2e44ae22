/*
 * Avalonia calls Match to decide whether this template applies, then Build to create the control.
 * Only ViewModelBase-derived objects match. Build derives a view type name from the view model's
 * type and looks it up in the view model's assembly, the entry assembly, then every loaded
 * assembly. The found type is created through its parameterless constructor. If nothing is found,
 * Build returns a TextBlock naming the searched type instead of throwing, so a missing view shows
 * on screen.
 */
using System;
using System.Linq;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Templates; // ITemplate + IDataTemplate

namespace rallezo
{
    /// <summary>
    /// Maps a view model to its view by naming convention, e.g.
    /// rallezo.ViewModels.SettingsViewModel to rallezo.Views.SettingsView.
    /// </summary>
    public sealed class ViewLocator : IDataTemplate, ITemplate<object, Control>
    {
        /// <summary>
        /// False means built views are not reused for other data items.
        /// </summary>
        public bool SupportsRecycling => false;

        public Control Build(object data)
        {
            if (data is null)
                return new TextBlock { Text = "Not Found" };

            var vmType = data.GetType();

            // Use the generic type definition if the VM is constructed-with-generics
            var t = vmType.IsGenericType ? vmType.GetGenericTypeDefinition() : vmType;

            var ns = t.Namespace;            // e.g. rallezo.ViewModels
            var name = t.Name;               // e.g. MainWindowViewModel`1 or MainWindowViewModel
            name = name.Split('`')[0];       // strip arity marker:  MainWindowViewModel`1 -> MainWindowViewModel

            // Replace changes every occurrence, e.g. ViewModelHostViewModel becomes ViewHostView.
            var viewName = name.Replace("ViewModel", "View"); // -> MainWindowView
            var fullName = ns is null ? viewName : $"{ns}.{viewName}";
            // Only a ViewModels segment with a dot on both sides is rewritten. For example,
            // rallezo.ViewModels.Settings.EditView becomes rallezo.Views.Settings.EditView, while
            // a namespace that is exactly ViewModels stays unchanged.
            fullName = fullName.Replace(".ViewModels.", ".Views.");

            var viewType =
                FindTypeInAssemblies(fullName, vmType.Assembly) ??
                FindTypeInAssemblies(fullName, Assembly.GetEntryAssembly());

            // CreateInstance needs a public parameterless constructor, and the cast throws if the
            // found type is not a Control.
            return viewType != null
                ? (Control)Activator.CreateInstance(viewType)!
                : new TextBlock { Text = "Not Found: " + fullName };
        }

        public bool Match(object? data) => data is ViewModels.ViewModelBase;

        /// <summary>
        /// Null entries are skipped, since GetEntryAssembly can return null. When the listed
        /// assemblies miss, every assembly loaded in the AppDomain is searched by exact,
        /// case-sensitive name.
        /// </summary>
        private static Type? FindTypeInAssemblies(string fullName, params Assembly?[] assemblies)
        {
            foreach (var asm in assemblies.Where(a => a is not null).Cast<Assembly>())
            {
                var t = asm.GetType(fullName, throwOnError: false, ignoreCase: false);
                if (t is not null) return t;
            }

            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType(fullName, throwOnError: false, ignoreCase: false);
                if (t is not null) return t;
            }

            return null;
        }
    }
}
