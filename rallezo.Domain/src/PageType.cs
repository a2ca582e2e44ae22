namespace rallezo.Domain.Entities;
// PageType.cs
public enum PageType
{
    NewPage,      // full replacement (if your renderer supports it)
    ExistingPage  // only canvasObjects from the template, scrolled to the corresponding part number
}
