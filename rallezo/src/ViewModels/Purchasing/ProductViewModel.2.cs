/*
 * Builds a bindable product card from an IProductModel. Identity, billing and trial fields are
 * copied once in the constructor. The price text, button text and status tags are recomputed from
 * the translation source whenever its current culture changes. The card image depends on whether
 * the store id marks a beta product. The try/buy button is disabled while a subscription is
 * active.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using ReactiveUI;
using rallezo.Lang;
using rallezo.Services.Subscription.Models;

namespace rallezo.ViewModels.Purchasing;

public class ProductViewModel : ReactiveObject
{
    private readonly TranslationSource _translationSource;
    private readonly ObservableAsPropertyHelper<string> _price;
    private readonly ObservableAsPropertyHelper<string> _tryBuyButtonText;

    public ObservableCollection<string> Tags { get; } = new();

    public ProductViewModel(IProductModel product, TranslationSource translationSource)
    {
        _translationSource = translationSource;

        ProductId = product.ProductId;
        StoreId = product.MicrosoftStoreId;
        TrialPeriodQuantity = product.TrialPeriodQuantity;
        TrialPeriodUnit = product.TrialPeriodUnit.ToString();
        BillingPeriodQuantity = product.BillingPeriodQuantity;
        BillingPeriodUnit = product.BillingPeriodUnit.ToString();
        Description = product.Description;
        Name = product.Name;
        CurrentEntitlementId = product.CurrentEntitlementId;
        var hasActiveSubscription = product.HasActiveSubscription;
        var hasActiveTrial = product.HasActiveTrial;
        TrialAvailable = product.TrialAvailable;
        // Only an active subscription disables the button; an active trial on its own leaves it
        // enabled.
        TryBuyButtonEnabled = !hasActiveSubscription;
        // A store id containing this marker counts as beta and selects the beta card image below.
        IsBeta = product.MicrosoftStoreId.Contains("STORE-PRODUCT-ID-PLACEHOLDER");
        if (IsBeta)
        {
            ImagePath = "Assets/rallezo-beta-product-card-white-teal.png";
        }
        else
        {
            ImagePath = "Assets/rallezo-product-card-white-teal.png";
        }

        // WhenAnyValue emits the current culture on subscription and again on each change, so
        // every consumer below is computed once up front and then retranslated.
        var cultureChanged = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture);

        // Shows the translated "Free" label when IsFree holds; otherwise the price is formatted
        // together with the billing period unit.
        _price = cultureChanged
            .Select(_ => IsFree(product.Price) ? _translationSource["Free"] : _translationSource.GetString("SubscriptionPrice", product.Price, product.BillingPeriodUnit))
            .ToProperty(this, vm => vm.Price);

        // Shows the trial label when a trial is available, otherwise the subscribe label.
        _tryBuyButtonText = cultureChanged
            .Select(_ => TrialAvailable ? _translationSource["TryNow"] : _translationSource["Subscribe"])
            .ToProperty(this, vm => vm.TryBuyButtonText);

        if (hasActiveTrial)
        {
            Tags.Add(_translationSource["Trialing"]);
        }
        else if (hasActiveSubscription)
        {
            Tags.Add(_translationSource["Subscribed"]);
        }

        // Rebuilds the tags on each culture change; an active trial takes precedence over an
        // active subscription, and with neither no tag is shown.
        cultureChanged.Subscribe(culture =>
        {
            Tags.Clear();
            if (hasActiveTrial)
            {
                Tags.Add(_translationSource["Trialing"]);
            }
            else if (hasActiveSubscription)
            {
                Tags.Add(_translationSource["Subscribed"]);
            }
        });
    }

    private static bool IsFree(string formattedPrice)
    {
        // A price counts as free when none of its digits is above zero. For example, "0.00" gives
        // the digits 0, 0, 0 and is free, while "4.99" is not. A price with no digits also counts
        // as free.
        return !formattedPrice.Where(char.IsDigit).Select(num => int.Parse(num.ToString())).ToArray().Any(num => num > 0);
    }

    public Guid ProductId { get; }
    public string StoreId { get; }
    public string Name { get; }
    public string Description { get; }
    public string ImagePath { get; }

    /// Formatted price returned by the Microsoft Store.
    public string Price => _price.Value;

    public bool TrialAvailable { get; }
    public bool IsBeta { get; }
    public string TrialPeriodUnit { get; }
    public int TrialPeriodQuantity { get; }
    public string BillingPeriodUnit { get; }
    public int BillingPeriodQuantity { get; }
    public string TryBuyButtonText => _tryBuyButtonText.Value;
    public bool TryBuyButtonEnabled { get; }
    public Guid? CurrentEntitlementId { get; }
}
