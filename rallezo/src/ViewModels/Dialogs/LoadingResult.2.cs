/*
 * Outcome of a loading dialog: success or error.
 */
using System.Reactive;
using Avalonia;
using ReactiveUI;

namespace rallezo.ViewModels.Dialogs;

public enum LoadingResult { Success, Error }
