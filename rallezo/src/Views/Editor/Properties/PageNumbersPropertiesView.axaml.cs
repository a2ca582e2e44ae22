namespace rallezo.Views.Editor.Properties {
    
    
    /// <summary>
    /// PageNumbersPropertiesView
    /// </summary>
    public partial class PageNumbersPropertiesView : global::ReactiveUI.Avalonia.ReactiveUserControl<global::rallezo.ViewModels.Editor.CanvasObjects.PageNumbersCanvasObject> {
        
        
        public PageNumbersPropertiesView() {
            this.InitializeComponent(true);
        }
    }
}
