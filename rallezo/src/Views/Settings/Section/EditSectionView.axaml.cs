/*
 * Code-behind for the section editor: it loads its XAML. While active, it keeps the flow
 * left-to-right on culture changes and scrolls the instrument search results back to their first
 * entry whenever that collection changes.
 */
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Section;
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Avalonia;

using System.Reactive.Disposables;

using System.Reactive.Linq;

using System.Reactive;

using System;


using DynamicData;


namespace rallezo.Views.Settings.Section;

/// <summary>
/// Interaction logic for EditSectionView.axaml
/// </summary>
public partial class EditSectionView : ReactiveUserControl<EditSectionViewModel>
{
	public EditSectionView()
	{
		this.InitializeComponent();

		this.WhenActivated(disposables =>
		{
			disposables(App.GetService<TranslationSource>().WhenAnyValue(s => s.CurrentCulture).Subscribe(x => this.FlowDirection = FlowDirection.LeftToRight));

			// The scroll is posted to the UI thread, and any exception from
			// ScrollIntoView is swallowed so a failed scroll is ignored.
			disposables(this.ViewModel.InstrumentMatches.ObserveCollectionChanges()
				.Subscribe(_ => Dispatcher.UIThread.Post(() => { try { InstrumentMatches.ScrollIntoView(0); } catch { } })));
		});
	}
}
