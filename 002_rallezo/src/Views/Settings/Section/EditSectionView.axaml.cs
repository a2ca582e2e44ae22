/*
 * Code-behind for the section editor: it loads its XAML and keeps the flow left-to-right on
 * culture changes. While active, it scrolls the instrument search results back to their first
 * entry whenever that collection changes.
 */
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Section;
using rallezo.Views.Settings.Instrument.Abstractions;
using ReactiveUI;
using ReactiveUI.Avalonia;

using System.Reactive.Disposables;

using System.Reactive.Linq;

using System.Reactive;

using System;


using DynamicData;

using DynamicData.Binding;

namespace rallezo.Views.Settings.Section;

/// <summary>
/// Interaction logic for EditSectionView.axaml
/// </summary>
public partial class EditSectionView : ReactiveUserControl<EditSectionViewModel>
{
	public EditSectionView()
	{
		this.InitializeComponent();

		TranslationSourceService.Instance.WhenAnyValue(s => s.CurrentCultureInfo).Subscribe(x => this.FlowDirection = FlowDirection.LeftToRight);

		this.WhenActivated(disposables =>
		{
			// The scroll is run through DispatcherService on the UI thread, and any exception from
			// ScrollIntoView is swallowed so a failed scroll is ignored.
			this.ViewModel.InstrumentMatches.ObserveCollectionChanges()
				.Subscribe(_ => DispatcherService.OnUI(() => { try { InstrumentMatches.ScrollIntoView(0); } catch { } }))
				.DisposeWith(disposables);
		});
	}
}
