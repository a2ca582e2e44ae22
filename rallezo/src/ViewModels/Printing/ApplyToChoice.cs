/*
 * A named item that can be picked as a target for print settings; it starts chosen and notifies
 * bindings whenever IsChosen changes.
 */
using ReactiveUI;

namespace rallezo.ViewModels.Printing
{
    public sealed class ApplyToChoice : ReactiveObject
    {
        private bool _isChosen = true;

        public ApplyToChoice(string name, object item)
        {
            Name = name;
            Item = item;
        }

        public string Name { get; }
        public object Item { get; }

        public bool IsChosen
        {
            get => _isChosen;
            set => this.RaiseAndSetIfChanged(ref _isChosen, value);
        }
    }
}
