/*
 * Groups the print configurations for one paper into a reactive view model. A DynamicData source
 * list feeds a sorted, bound collection and a shared snapshot stream. From that stream it derives
 * the count, a None/Invalid/Valid status with matching brushes, and localized status text and
 * tooltip; the text and tooltip are also recomputed when the translation culture changes. Every
 * derived property is delivered on the main thread scheduler. ReplaceConfigurations swaps the
 * whole list in one edit, and Dispose tears down the subscriptions and the source list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia.Media;
using DynamicData;
using DynamicData.Binding;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Printing.Models;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.Printer;

public sealed class PaperPrintConfigurationGroupViewModel : ReactiveObject, IDisposable
{
	private readonly TranslationSource	_translationSource;

	/// <summary>
	/// The only mutable store for configurations; it is changed only through ReplaceConfigurations,
	/// and every derived property reads from it.
	/// </summary>
	private readonly SourceList<PrintTypeViewModel>									_configurationsSource = new();
	/// <summary>
	/// Bound by the constructor's pipeline, ordered by GetPrintTypeSortOrder and re-sorted when an
	/// item's PrintType changes.
	/// </summary>
	private readonly ReadOnlyObservableCollection<PrintTypeViewModel>				_configurations;
	private readonly CompositeDisposable											_disposables = new();
	private readonly ObservableAsPropertyHelper<bool>								_hasConfigurations;
	private readonly ObservableAsPropertyHelper<int>								_configurationCount;
	private readonly ObservableAsPropertyHelper<PaperConfigurationGroupStatus>		_status;
	private readonly ObservableAsPropertyHelper<IBrush>								_statusBackground;
	private readonly ObservableAsPropertyHelper<IBrush>								_statusForeground;
	private readonly ObservableAsPropertyHelper<string>								_statusText;
	private readonly ObservableAsPropertyHelper<string>								_statusToolTip;




	private bool _isExpanded;

	public ReadOnlyObservableCollection<PrintTypeViewModel> Configurations => _configurations;

	public bool						HasConfigurations		=> _hasConfigurations.Value;
	public int						ConfigurationCount		=> _configurationCount.Value;
	public IObservable<bool>		CanAddConfiguration		{ get; }
	public PaperConfigurationGroupStatus	Status					=> _status.Value;
	public IBrush					StatusBackground		=> _statusBackground.Value;
	public IBrush					StatusForeground		=> _statusForeground.Value;
	public string					StatusText				=> _statusText.Value;
	public string					StatusToolTip			=> _statusToolTip.Value;

	public bool IsExpanded
	{
		get => _isExpanded;
		set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
	}

	public PaperUseModel	Paper		{ get; }
	public string		PaperName	=> Paper.Name;
	public bool			IsCustom	=> Paper.IsCustom;

	public PaperPrintConfigurationGroupViewModel(
		PaperUseModel					paper,
		IEnumerable<PrintTypeViewModel>	configurations,
		TranslationSource				translationSource)
	{
		Paper				= paper;
		_translationSource	= translationSource;

		// Initialize collection
		_configurationsSource
			.Connect()
			.AutoRefresh(x => x.PrintType)
			.Sort(SortExpressionComparer<PrintTypeViewModel>.Ascending(x => GetPrintTypeSortOrder(x.PrintType)))
			.Bind(out _configurations)
			.Subscribe()
			.DisposeWith(_disposables);

		// Re-emits the full collection when membership, an item's IsCurrentlyValid or an item's
		// PrintType changes. Replay(1).RefCount shares one upstream subscription among the derived
		// properties and hands late subscribers the latest snapshot.
		IObservable<IReadOnlyCollection<PrintTypeViewModel>> configValidityAndContent = _configurationsSource
			.Connect()
			.AutoRefresh(x => x.IsCurrentlyValid)
			.AutoRefresh(x => x.PrintType)
			.ToCollection()
			.Replay(1)
			.RefCount();

		// StartWith guarantees a culture value from the start, so the CombineLatest calls below
		// produce text before any culture change.
		IObservable<CultureInfo> _onCultureEvent = _translationSource.WhenAnyValue(ts => ts.CurrentCulture)
			.StartWith(_translationSource.CurrentCulture)
			.Replay(1)
			.RefCount();

		_hasConfigurations =		configValidityAndContent.Select(configs => configs.Count > 0).ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, x => x.HasConfigurations, false).DisposeWith(_disposables);
		_configurationCount =		configValidityAndContent.Select(configs => configs.Count)	.ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, x => x.ConfigurationCount, false).DisposeWith(_disposables);

		// Allows at most five configurations: a count of 4 yields true, and 5 yields false.
		CanAddConfiguration = this.WhenAnyValue(vm => vm.ConfigurationCount).Select(count => count < 5);

		// Status calculation
		_status = configValidityAndContent.Select(
				configs =>
				{
					// An empty group is None. Otherwise a single invalid item makes the whole
					// group Invalid; for example, three configurations with one invalid give
					// Invalid.
					if (configs.Count == 0)
					{
						return PaperConfigurationGroupStatus.None;
					}

					if (configs.Any(c => !c.IsCurrentlyValid))
					{
						return PaperConfigurationGroupStatus.Invalid;
					}

					return PaperConfigurationGroupStatus.Valid;
				})
			.ObserveOn(RxApp.MainThreadScheduler)
			.ToProperty(this, x => x.Status, false).DisposeWith(_disposables);

		// Background
		_statusBackground = this.WhenAnyValue(x => x.Status)
			.Select(status => status.ToBackgroundColor())
			.ObserveOn(RxApp.MainThreadScheduler)
			.ToProperty(this, x => x.StatusBackground, false).DisposeWith(_disposables);

		// Foreground
		_statusForeground = this.WhenAnyValue(x => x.Status)
			.Select(status => status.ToForegroundColor())
			.ObserveOn(RxApp.MainThreadScheduler)
			.ToProperty(this, x => x.StatusForeground, false).DisposeWith(_disposables);

		// StatusText
		_statusText = configValidityAndContent
				.CombineLatest(_onCultureEvent,
					(configs, _) =>
					{
						int count = configs.Count;

						// Zero and one use fixed keys. Any other count, for example 3, formats the
						// ConfigurationsCount entry with "3". The tooltip below lists each item's
						// translated print type with Valid or Invalid, one per line.
						return count switch
						{
							0 => _translationSource["NoConfigurations"],
							1 => _translationSource["OneConfiguration"],
							_ => _translationSource.GetString("ConfigurationsCount", count.ToString())
						};
					})
				.ObserveOn(RxApp.MainThreadScheduler)
				.ToProperty(
					this, 
					x => x.StatusText,
					_translationSource["NoConfigurations"],
					false)
				.DisposeWith(_disposables);

		// StatusToolTip
		_statusToolTip = configValidityAndContent
				.CombineLatest(_onCultureEvent,
					(configs, _) => configs.Count != 0
						? string.Join(
							Environment.NewLine,
							configs.Select(c =>
								_translationSource[c.PrintType.ToTranslationKey()] + " - " +
								(c.IsCurrentlyValid
									? _translationSource["Valid"]
									: _translationSource["Invalid"])))
						: _translationSource.GetString("NoConfigurationsForPaperToolTip", PaperName))
				.ObserveOn(RxApp.MainThreadScheduler)
				.ToProperty(
					this, 
					x => x.StatusToolTip,
					_translationSource.GetString("NoConfigurationsForPaperToolTip", PaperName),
					false)
				.DisposeWith(_disposables);

		// Initialize with the provided configurations
		ReplaceConfigurations(configurations);
	}

	/// <summary>
	/// Clear and AddRange inside one Edit produce a single change set, so derived properties update
	/// once rather than once per item. The constructor calls this last, after the pipelines are
	/// wired, so the initial items flow through them.
	/// </summary>
	public void ReplaceConfigurations(IEnumerable<PrintTypeViewModel> configurations)
	{
		_configurationsSource.Edit(list =>
		{
			list.Clear();
			list.AddRange(configurations);
		});
	}
	
	/// <summary>
	/// Display order is PaperBag, Sheet, Booklet, Sticker, Pdf (0 to 4). Any other value gets 999
	/// and sorts after them.
	/// </summary>
	private static int GetPrintTypeSortOrder(PrintType printType)
	{
		int order;

		switch (printType)
		{
			case PrintType.PaperBag :
				order = 0;
				break;
			case PrintType.Sheet :
				order = 1;
				break;
			case PrintType.Booklet :
				order = 2;
				break;
			case PrintType.Sticker :
				order = 3;
				break;
			case PrintType.Pdf :
				order = 4;
				break;
			default :
				order = 999;
				break;
		}

		return order;
	}

	/// <summary>
	/// Subscriptions are disposed before the source list they observe.
	/// </summary>
	public void Dispose()
	{
		this._disposables.Dispose();
		this._configurationsSource.Dispose();
	}
}
