/*
 * Declares an attribute with no behavior of its own that can be placed on classes, structs, enums,
 * constructors, methods, properties, fields, events, interfaces and delegates. The classes in
 * Refit.Implementation.Generated carry it.
 */
#pragma warning disable
namespace rallezo.ServicesRefitInternalGenerated;

using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

[ExcludeFromCodeCoverage]
[EditorBrowsable(EditorBrowsableState.Never)]
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate)]
[global::System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "CheckNamespace")]
internal sealed class PreserveAttribute : Attribute
{
    /// <summary>
    /// Public fields, so they can be set as named arguments, such as [Preserve(AllMembers = true)];
    /// nothing in this file reads them.
    /// </summary>
    public bool AllMembers;

    public bool Conditional;
}
#pragma warning restore
