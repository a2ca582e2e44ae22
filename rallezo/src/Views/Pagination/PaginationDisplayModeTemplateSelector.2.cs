/*
 * Picks the view for a pagination view model: Match claims any IPagesViewModel, then Build maps
 * the model's exact runtime type to a view type and resolves that view through App.GetService.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using rallezo.ViewModels.Pagination;
using System;
using System.Collections.Generic;

namespace rallezo.Views.Pagination
{
    public class PaginationDisplayModeTemplateSelector : IDataTemplate, ITemplate<object, Control>
    {
        /// <summary>
        /// Lookup uses the exact runtime type, so a subclass of a listed view model falls through
        /// to the placeholder.
        /// </summary>
        private Dictionary<Type, Type> _viewTypeLookup = new Dictionary<Type, Type>()
        {
            { typeof(SinglePagesViewModel), typeof(SinglePagesView) },
            { typeof(BookletPagesViewModel), typeof(BookletPagesView) }
        };

        public bool SupportsRecycling => false;

        public Control Build(object? data)
        {
            if (data == null)
                return new TextBlock { Text = "Not Found" };

            if (_viewTypeLookup.TryGetValue(data.GetType(), out var value))
            {
                return (Control)App.GetService(value);
            }
            // Any type Match accepts but this table lacks ends up here as a text placeholder.
            return new TextBlock
            {
                Text = "Not Found: " + data.GetType()?.ToString()
            };
        }

        public bool Match(object? data)
        {
            return data is IPagesViewModel;
        }
    }
}
