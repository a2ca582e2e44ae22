// Stands in for the ReactiveUI.Validation package: the rule-adding and validity members view models call.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reactive.Linq;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Components;
using ReactiveUI.Validation.Helpers;

namespace ReactiveUI.Validation.Extensions;

public static class ValidatableViewModelExtensions
{
    /// <summary>A rule on one property, re-evaluated each time the property changes, with a fixed message.</summary>
    public static ValidationHelper ValidationRule<TViewModel, TViewModelProp>(
        this TViewModel viewModel,
        Expression<Func<TViewModel, TViewModelProp>> viewModelProperty,
        Func<TViewModelProp, bool> isPropertyValid,
        string message)
        where TViewModel : class, IReactiveObject, IValidatableViewModel =>
        viewModel.ValidationRule(viewModelProperty, isPropertyValid, _ => message);

    /// <summary>A rule on one property, re-evaluated each time the property changes.</summary>
    public static ValidationHelper ValidationRule<TViewModel, TViewModelProp>(
        this TViewModel viewModel,
        Expression<Func<TViewModel, TViewModelProp>> viewModelProperty,
        Func<TViewModelProp, bool> isPropertyValid,
        Func<TViewModelProp, string> message)
        where TViewModel : class, IReactiveObject, IValidatableViewModel =>
        viewModel.ValidationRule(viewModelProperty, Observe(viewModel, viewModelProperty), isPropertyValid, message);

    /// <summary>A rule whose messages belong to one property, re-evaluated for each value the observable emits.</summary>
    public static ValidationHelper ValidationRule<TViewModel, TViewModelProp, TValue>(
        this TViewModel viewModel,
        Expression<Func<TViewModel, TViewModelProp>> viewModelProperty,
        IObservable<TValue> viewModelObservable,
        Func<TValue, bool> isValidFunc,
        Func<TValue, string> messageFunc)
        where TViewModel : class, IReactiveObject, IValidatableViewModel =>
        Add(viewModel, new ObservableValidation<TValue>(viewModelObservable, isValidFunc, messageFunc, PropertyName(viewModelProperty)));

    /// <summary>A rule on the whole view model, re-evaluated for each value the observable emits.</summary>
    public static ValidationHelper ValidationRule<TViewModel, TValue>(
        this TViewModel viewModel,
        IObservable<TValue> viewModelObservable,
        Func<TValue, bool> isValidFunc,
        Func<TValue, string> messageFunc)
        where TViewModel : class, IReactiveObject, IValidatableViewModel =>
        Add(viewModel, new ObservableValidation<TValue>(viewModelObservable, isValidFunc, messageFunc));

    /// <summary>The current validity, then each change of it, over every rule the context holds now or later.</summary>
    public static IObservable<bool> IsValid<TViewModel>(this TViewModel viewModel)
        where TViewModel : class, IReactiveObject, IValidatableViewModel =>
        viewModel.ValidationContext.Valid;

    private static ValidationHelper Add<TValue>(IValidatableViewModel viewModel, ObservableValidation<TValue> validation)
    {
        viewModel.ValidationContext.Add(validation);
        return new ValidationHelper(validation);
    }

    /// <summary>The property's current value, then its value after each change notification that alters it.</summary>
    private static IObservable<TViewModelProp> Observe<TViewModel, TViewModelProp>(
        TViewModel viewModel,
        Expression<Func<TViewModel, TViewModelProp>> property)
        where TViewModel : INotifyPropertyChanged
    {
        var name = PropertyName(property);
        var getter = property.Compile();
        var changes = Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                handler => viewModel.PropertyChanged += handler,
                handler => viewModel.PropertyChanged -= handler)
            .Where(e => string.IsNullOrEmpty(e.EventArgs.PropertyName) || e.EventArgs.PropertyName == name)
            .Select(_ => getter(viewModel));
        return Observable.Defer(() => changes.StartWith(getter(viewModel)))
            .DistinctUntilChanged();
    }

    private static string PropertyName<TViewModel, TViewModelProp>(Expression<Func<TViewModel, TViewModelProp>> property)
    {
        var body = property.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert ? convert.Operand : property.Body;
        return body is MemberExpression member
            ? member.Member.Name
            : throw new ArgumentException("The expression must name a property of the view model.", nameof(property));
    }
}
