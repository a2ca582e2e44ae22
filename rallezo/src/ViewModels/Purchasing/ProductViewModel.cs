/*
 * Builds a display model for one subscription product from an IProductModel, copying its fixed
 * fields once and deriving the price text, the try-or-buy button text and the status tags from a
 * TranslationSource. One observable of the source's current culture drives all three localized
 * outputs. Price and button text are exposed through ObservableAsPropertyHelper fields, and the
 * tags are rebuilt by a separate subscription. Dispose ends these subscriptions so culture changes
 * stop reaching the instance.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using ReactiveUI;
using rallezo.Lang;
using rallezo.Services.Subscription.Models;

namespace rallezo.ViewModels.Purchasing
{
    public class ProductViewModel : ReactiveObject, IDisposable
    {
        private readonly TranslationSource _translationSource;
        private readonly IDisposable _cultureSubscription;
        private readonly ObservableAsPropertyHelper<string> _price;
        private readonly ObservableAsPropertyHelper<string> _tryBuyButtonText;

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
            bool hasActiveSubscription = product.HasActiveSubscription;
            bool hasActiveTrial = product.HasActiveTrial;
            TrialAvailable = product.TrialAvailable;
            // The button stays enabled during an active trial when there is no active
            // subscription; only an active subscription disables it.
            TryBuyButtonEnabled = !hasActiveSubscription;
            IsBeta = product.MicrosoftStoreId.Contains("BETA_STORE_PRODUCT_ID");

            if (IsBeta)
            {
                ImagePath = "Assets/rallezo-beta-product-card-white-teal.png";
            }
            else
            {
                ImagePath = "Assets/rallezo-product-card-white-teal.png";
            }

            // WhenAnyValue emits the current culture as soon as it is subscribed, so each pipeline
            // below produces text right away and again after every culture change.
            var cultureChanged = _translationSource.WhenAnyValue(t => t.CurrentCulture);

            // A price is shown as the localized "Free" when IsFree holds; otherwise the price and
            // the billing unit's enum name are formatted into the "SubscriptionPrice" string.
            _price = cultureChanged
                .Select(_ => IsFree(product.Price)
                    ? _translationSource["Free"]
                    : _translationSource.GetString(
                        "SubscriptionPrice",
                        new[] { product.Price, product.BillingPeriodUnit.ToString() }
                    ))
                .ToProperty(this, vm => vm.Price);

            _tryBuyButtonText = cultureChanged
                .Select(_ => TrialAvailable ? _translationSource["TryNow"] : _translationSource["Subscribe"])
                .ToProperty(this, vm => vm.TryBuyButtonText);

            // An active trial takes precedence over an active subscription, so a product shows at
            // most one of the two tags.
            if (hasActiveTrial)
            {
                Tags.Add(_translationSource["Trialing"]);
            }
            else if (hasActiveSubscription)
            {
                Tags.Add(_translationSource["Subscribed"]);
            }

            // Clearing first matters: the subscription fires at once with the current culture, so
            // without Clear the tag added above would appear twice, and every later culture change
            // would add another copy.
            _cultureSubscription = cultureChanged.Subscribe(culture =>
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

        public Guid ProductId { get; }
        public string StoreId { get; }
        public string Name { get; }
        public string Description { get; }
        public string ImagePath { get; }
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

        public ObservableCollection<string> Tags { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Each digit character is parsed as a single digit, and the price counts as free only when no
        /// digit is above zero; for example "0" or "000" is free, while "5" is not.
        /// </summary>
        private static bool IsFree(string value) => !value.Where(num => num >= '0' && num <= '9').Select(num => int.Parse(num.ToString())).Any(num => num > 0);

        /// <summary>
        /// Disposing the two helpers and the subscription stops them reacting to culture changes on
        /// the translation source.
        /// </summary>
        public void Dispose()
        {
            _price.Dispose();
            _tryBuyButtonText.Dispose();
            _cultureSubscription.Dispose();
        }
    }
}
