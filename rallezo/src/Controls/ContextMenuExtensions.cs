/*
 * Provides a context-menu element lookup that returns null for every menu.
 */
using Avalonia.Controls;

namespace rallezo.Controls;

public class ContextMenuExtensions
{
    public static Control? GetDataContextElement(ContextMenu contextMenu) => null;
}
