using System.Collections.ObjectModel;

namespace rallezo.ViewModels.Templates;

/// <summary>
/// An observable collection filled from a sequence; the template editor builds a new one for each
/// change of its problem list.
/// </summary>
public class AutomaticallyUnsubscribableObservableCollection<T>(IEnumerable<T> items) : ObservableCollection<T>(items);
