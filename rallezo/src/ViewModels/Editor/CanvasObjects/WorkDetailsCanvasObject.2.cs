/*
 * A text canvas object whose text comes from a template in which each work property's display text
 * is swapped for that property's value for the current work. The constructor wires a command that
 * appends a placeholder property and a throttled subscription that re-renders whenever the
 * template changes. Both paths end in DetermineAndSetText, which renders the filled template and
 * then defers to the base class.
 */
using ReactiveUI;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using rallezo.Domain.Entities;
using rallezo.Services.Notifications;
using Avalonia.Threading;
using System.Reactive.Linq;
using Sentry;
using rallezo.ViewModels.Modals;
using rallezo.Services.TextAndNumbering;
using Avalonia.Media;
using rallezo.Services.Stores;
using rallezo.ViewModels.@interface;
using System.Threading;
using rallezo.Services.TextAndNumbering.Models;

namespace rallezo.ViewModels.Editor.CanvasObjects;

public sealed class WorkDetailsCanvasObject : TextCanvasObject
{
    private string _textTemplate = "Variable ({n}) {name}";
    public string TextTemplate
    {
        get => _textTemplate;
        set => this.RaiseAndSetIfChanged(ref _textTemplate, value);
    }

    private ObservableCollection<FileNameComponentModel> _workProperties = [];
    public ObservableCollection<FileNameComponentModel> WorkProperties
    {
        get => _workProperties;
        private set => this.RaiseAndSetIfChanged(ref _workProperties, value);
    }

    private void AddWorkProperty()
    {
        WorkProperties.Add(new FileNameComponentModel { DisplayText = "Workproperty Tekst" });
    }

    public System.Windows.Input.ICommand AddWorkPropertyCommand { get; private set; } = null;
    public WorkDetailsCanvasObject(
        IHttpClientFactory httpClientFactory,
        INotificationService notificationService,
        TextAndNumberingService textAndNumberingService,
        IStore<bool> isLoadingStore,
        CancellationTokenSource cancellationTokenSource
    ) :
        base(httpClientFactory, notificationService, textAndNumberingService, isLoadingStore, cancellationTokenSource)
    {

        AddWorkPropertyCommand = ReactiveCommand.Create(() =>
        {
            AddWorkProperty();
        });

        // Skip(1) drops the value emitted on subscription, so nothing renders during construction.
        // Throttle waits for 300 ms without edits, so several quick keystrokes trigger one render,
        // and ObserveOn moves that render onto the UI thread.
        this.WhenAnyValue(x => x.TextTemplate)
            .Skip(1)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(v =>
            {
                DetermineAndSetText([]);
            });
    }

    public override void DetermineAndSetText(List<string>? queries)
    {
        // With no properties the template is not rendered here and only the base call runs.
        if (WorkProperties is not null && WorkProperties.Count != 0)
        {
            string returnText = TextTemplate;

            // Replacements run in list order on the running result. With template Variable ({n})
            // {name} and a property {name} whose value for the current work is Alpha, the text
            // becomes Variable ({n}) Alpha, and a value containing a later property's display text
            // is replaced again.
            foreach (var property in WorkProperties)
            {
                returnText = returnText.Replace(
                    property.DisplayText,
                    property.Replacements[(uint)Context.CurrentBatch.CurrentWork]);
            }

            UpdateBitmap(returnText);
        }

        base.DetermineAndSetText();
    }
}
