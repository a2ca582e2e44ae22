/*
 * Holds the editable details of a musical work and keeps a combined credit line in step with them.
 * Each name setter notifies both its own property and the matching "Last, First" property. The
 * constructor subscribes to the name and flag properties, so FullAuthorshipInfo is recomputed
 * through GetFullAuthorshipInfo whenever one of them changes. The Set methods parse free text into
 * last and first names, write the backing fields directly and then raise notifications. Further
 * down, web-service failures and HTTP statuses are mapped to error keys and logged, and alignment
 * values are converted between domain and Avalonia types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Contexts;
using rallezo.Domain.Entities;

namespace rallezo.Services.FileNaming.Models
{
    public class WorkModel : ReactiveValidationObject
    {
        private readonly ObservableAsPropertyHelper<string> _fullAuthorshipInfo;

        public WorkModel()
        {
            // The seven-property WhenAnyValue is combined with a separate one for HasOrchestrator;
            // CombineLatest emits once both have produced their initial values, and each later
            // emission rebuilds the whole string, with ToProperty raising the FullAuthorshipInfo
            // change.
            _fullAuthorshipInfo = this.WhenAnyValue(
                    x => x.ComposerLastName,
                    x => x.ComposerFirstName,
                    x => x.ArrangerLastName,
                    x => x.ArrangerFirstName,
                    x => x.OrchestratorLastName,
                    x => x.OrchestratorFirstName,
                    x => x.HasArranger)
                .CombineLatest(this.WhenAnyValue(x => x.HasOrchestrator))
                .Select(_ => GetFullAuthorshipInfo())
                .ToProperty(this, nameof(FullAuthorshipInfo));
        }

        private string _title = "";
        public string Title { get=>_title; set { this.RaiseAndSetIfChanged(ref _title, value); } }

        private string _composerLastName = "";
        public string ComposerLastName
        {
            get => _composerLastName;
            set { this.RaiseAndSetIfChanged(ref _composerLastName, value); this.RaisePropertyChanged(nameof(ComposerFullNameReverse)); }
        }

        private string _composerFirstName = "";
        public string ComposerFirstName
        {
            get => _composerFirstName; 
            set { this.RaiseAndSetIfChanged(ref _composerFirstName, value); this.RaisePropertyChanged(nameof(ComposerFullNameReverse)); }
        }

        public string ComposerFullNameReverse
        {
            // Yields "Last, First", or only the last name when the first name is blank or
            // whitespace; with last name "Last" and an empty first name the result is "Last".
            get => !string.IsNullOrWhiteSpace(_composerFirstName) ? $"{_composerLastName}, {_composerFirstName}" : _composerLastName;
        }


        private Arranger _hasArranger = Arranger.No;
        /// <summary>
        /// Together with HasOrchestrator this selects which credits GetFullAuthorshipInfo adds; the
        /// arranger name fields keep their values even when this is No.
        /// </summary>
        public Arranger HasArranger
        {
            get => _hasArranger;
            set { this.RaiseAndSetIfChanged(ref _hasArranger, value); }
        }

        public string FullAuthorshipInfo
        {
            get => _fullAuthorshipInfo.Value;
        }

        private string _arrangerLastName = "";
        public string ArrangerLastName
        {
            get => _arrangerLastName;
            set { this.RaiseAndSetIfChanged(ref _arrangerLastName, value); this.RaisePropertyChanged(nameof(ArrangerFullNameReverse)); }
        }

        private string _arrangerFirstName = "";
        public string ArrangerFirstName
        {
            get => _arrangerFirstName;
            set { this.RaiseAndSetIfChanged(ref _arrangerFirstName, value); this.RaisePropertyChanged(nameof(ArrangerFullNameReverse)); }
        }

        public string ArrangerFullNameReverse
        {
            get => !string.IsNullOrWhiteSpace(_arrangerFirstName) ? $"{_arrangerLastName}, {_arrangerFirstName}" : _arrangerLastName;
        }

        private Orchestrator _hasOrchestrator = Orchestrator.No;
        public Orchestrator HasOrchestrator
        {
            get => _hasOrchestrator;
            set
            {
                this.RaiseAndSetIfChanged(ref _hasOrchestrator, value);
            }
        }

        private string _orchestratorLastName = "";
        public string OrchestratorLastName
        {
            get => _orchestratorLastName;
            set { this.RaiseAndSetIfChanged(ref _orchestratorLastName, value); this.RaisePropertyChanged(nameof(OrchestratorFullNameReverse)); }
        }

        private string _orchestratorFirstName = "";
        public string OrchestratorFirstName
        {
            get => _orchestratorFirstName;
            set { this.RaiseAndSetIfChanged(ref _orchestratorFirstName, value); this.RaisePropertyChanged(nameof(OrchestratorFullNameReverse)); }
        }

        public string OrchestratorFullNameReverse
        {
            get => !string.IsNullOrWhiteSpace(_orchestratorFirstName) ? $"{_orchestratorLastName}, {_orchestratorFirstName}" : _orchestratorLastName;
        }

        private string _edition = "";
        public string Edition
        {
            get => _edition; 
            set { this.RaiseAndSetIfChanged(ref _edition, value); }
        }

        private string _orchLabel = "orch.";
        private string _arrLabel = "arr.";
        /// <summary>
        /// Gets or Sets the Orchestrator label prefix e.g. "orch."
        /// </summary>
        public string OrchLabel
        {
            get => _orchLabel;
            set => this.RaiseAndSetIfChanged(ref _orchLabel, value);
        }

        /// <summary>
        /// Gets or Sets the Arranger label prefix e.g. "arr."
        /// </summary>
        public string ArrLabel
        {
            get => _arrLabel;
            set => this.RaiseAndSetIfChanged(ref _arrLabel, value);
        }

        private string _instrumentation = "";
        public string Instrumentation
        {
            get => _instrumentation;
            set { this.RaiseAndSetIfChanged(ref _instrumentation, value); }
        }

        private FileOrder _fileOrder;
        public FileOrder FileOrder
        {
            get => _fileOrder;
            set { this.RaiseAndSetIfChanged(ref _fileOrder, value); }
        }

        private Bowings _hasBowings;
        public Bowings HasBowings
        {
            get => _hasBowings;
            set { this.RaiseAndSetIfChanged(ref _hasBowings, value); }
        }

        /// <summary>
        /// Null input is ignored. Text with a comma is split at the first comma only, so "A, B, C"
        /// gives last name "A" and first name "B, C". Text without a comma replaces only the last
        /// name and leaves any earlier first name in place. The fields are written directly and the
        /// notifications raised afterwards, which still triggers the FullAuthorshipInfo
        /// subscription.
        /// </summary>
        public void SetComposer(string name)
        {
            if (name is null) return;

            if (name.Contains(","))
            {
                string[] parts = name.Split(',', 2);
                _composerLastName = parts[0].Trim();
                _composerFirstName = parts[1].Trim();
                this.RaisePropertyChanged(nameof(ComposerLastName));
                this.RaisePropertyChanged(nameof(ComposerFirstName));
            }
            else
            {
                _composerLastName = name.Trim();
                this.RaisePropertyChanged(nameof(ComposerLastName));
            }
            this.RaisePropertyChanged(nameof(ComposerFullNameReverse));
        }

        /// <summary>
        /// Parses the name the same way as SetComposer and then marks the work as arranged;
        /// HasArranger is raised last, so the final rebuild of the credit line includes the
        /// arranger.
        /// </summary>
        public void SetArranger(string name)
        {
            if (name is null) return;

            if (name.Contains(","))
            {
                string[] parts = name.Split(',', 2);
                _arrangerLastName = parts[0].Trim();
                _arrangerFirstName = parts[1].Trim();
                this.RaisePropertyChanged(nameof(ArrangerLastName));
                this.RaisePropertyChanged(nameof(ArrangerFirstName));
            }
            else
            {
                _arrangerLastName = name.Trim();
                this.RaisePropertyChanged(nameof(ArrangerLastName));
            }
            this.RaisePropertyChanged(nameof(ArrangerFullNameReverse));

            _hasArranger = Arranger.Yes;
            this.RaisePropertyChanged(nameof(HasArranger));
        }

        /// <summary>
        /// Works like SetArranger but fills the orchestrator fields and sets HasOrchestrator to
        /// Yes.
        /// </summary>
        public void SetOrchestrator(string name)
        {
            if (name is null) return;

            if (name.Contains(","))
            {
                string[] parts = name.Split(',', 2);
                _orchestratorLastName = parts[0].Trim();
                _orchestratorFirstName = parts[1].Trim();
                this.RaisePropertyChanged(nameof(OrchestratorLastName));
                this.RaisePropertyChanged(nameof(OrchestratorFirstName));
            }
            else
            {
                _orchestratorLastName = name.Trim();
                this.RaisePropertyChanged(nameof(OrchestratorLastName));
            }
            this.RaisePropertyChanged(nameof(OrchestratorFullNameReverse));

            _hasOrchestrator = Orchestrator.Yes;
            this.RaisePropertyChanged(nameof(HasOrchestrator));
        }

        /// <summary>
        /// Routes one credit string to either the orchestrator or the arranger, never both, and the
        /// standalone word "orch" in any case selects the orchestrator. "orch." is removed before
        /// "orch" so the dot does not remain: "Orch. Last, First" becomes "Last, First" and sets
        /// last name "Last" and first name "First". Otherwise "arr." and then "arr" are removed and
        /// the rest goes to SetArranger.
        /// </summary>
        public void SetArrangerAndOrchestrator(string input)
        {
            if (input is null) return;

            if (Regex.IsMatch(input, @"\borch\b", RegexOptions.IgnoreCase))
            {
                input = Regex.Replace(input, @"\borch\.", "", RegexOptions.IgnoreCase);
                input = Regex.Replace(input, @"\borch\b", "", RegexOptions.IgnoreCase).Trim();
                SetOrchestrator(input);
            }
            else
            {
                input = Regex.Replace(input, @"\barr\.", "", RegexOptions.IgnoreCase);
                input = Regex.Replace(input, @"\barr\b", "", RegexOptions.IgnoreCase).Trim();
                SetArranger(input);
            }
        }

        /// <summary>
        /// Appends credits in the fixed order composer, arranger, orchestrator. With both flags Yes
        /// and reversed names "C", "A" and "O" it returns "C arr. A orch. O". With neither flag it
        /// returns only the composer's reversed name.
        /// </summary>
        public string GetFullAuthorshipInfo()
        {
            if (HasArranger == Arranger.Yes && HasOrchestrator == Orchestrator.Yes)
                return $"{ComposerFullNameReverse} arr. {ArrangerFullNameReverse} orch. {OrchestratorFullNameReverse}";
            if (HasArranger == Arranger.Yes)
                return $"{ComposerFullNameReverse} arr. {ArrangerFullNameReverse}";
            if (HasOrchestrator == Orchestrator.Yes)
                return $"{ComposerFullNameReverse} orch. {OrchestratorFullNameReverse}";
            return ComposerFullNameReverse;
        }

        private string _workNumber = "";
        public string WorkNumber
        {
            get => _workNumber;
            set { this.RaiseAndSetIfChanged(ref _workNumber, value); }
        }

        private string _season = "";
        public string Season
        {
            get => _season;
            set { this.RaiseAndSetIfChanged(ref _season, value); }
        }

        private string _series = "";
        public string Series
        {
            get => _series;
            set { this.RaiseAndSetIfChanged(ref _series, value); }
        }
    }
}

namespace rallezo.Services.Extensions
{
    using System.Net;
    using System.Text.Json;
    using Microsoft.Extensions.Logging;
    using rallezo.Services.Network;
    using rallezo.Services.Results;
    using Refit;

    /// <summary>
    /// Extensions for ApiResponse.
    /// </summary>
    public static class ApiResponseExtensions
    {
        /// <summary>
        /// True when the response failed at the transport layer, or the server aborted the connection / sent a
        /// non-HTTP reply without a usable status code (e.g. nginx rejecting an AV-mangled TLS request). In that
        /// case Status/StatusCode is 1/null and is not an API status at all, so status handling must be skipped.
        /// </summary>
        public static bool GotNoAnswer(this IApiResponse response) =>
            !response.StatusCode.HasValue || response.Error is ApiRequestException;
    }

    /// <summary>
    /// Three statuses get their own keys; every other status becomes "ApiError" with the numeric
    /// code as its single parameter, so 404 yields key "ApiError" with parameter "404".
    /// </summary>
    public static class HttpStatusCodeExtensions
    {
        public static ErrorResult ToErrorResult(this HttpStatusCode statusCode) => statusCode switch
        {
            HttpStatusCode.PaymentRequired => new ErrorResult("PaymentRequired"),
            HttpStatusCode.Unauthorized => new ErrorResult("Unauthorized"),
            HttpStatusCode.Forbidden => new ErrorResult("Forbidden"),
            _ => new ErrorResult("ApiError", [((int)statusCode).ToString()]),
        };
    }

    public static class ApiExceptionExtensions
    {
        /// <summary>
        /// Checks run in a fixed order: null, then proxy failure, then type, so a proxy failure is
        /// recognised even when the exception is not an ApiException. Whenever the response body
        /// cannot supply a key, the status-code mapping is used instead. That covers a blank body,
        /// JSON that fails to parse, an empty error list and a blank first message.
        /// </summary>
        public static ErrorResult ToErrorResult(this ApiExceptionBase apiException)
        {
            if (apiException is null) return new ErrorResult("UnknownError");

            // TLS-intercepting VPN / proxy: the HTTPS CONNECT tunnel was refused or never set up, so the failure
            // surfaces as a TCP/HTTP-level exception rather than an API status — distinct from "no internet" and
            // from the app's own TLS pin-mismatch guard (*/signin-blocked) the server can return as an HTTP 403.
            if (ProxyErrors.IsProxyFailure(apiException)) return new ErrorResult("ProxySignInBlocked");

            if (apiException is not ApiException { } aex) return new ErrorResult("UnknownError");

            if (string.IsNullOrWhiteSpace(aex.Content)) return aex.StatusCode.ToErrorResult();

            try
            {
                // Web defaults match property names case-insensitively in camelCase; only the
                // first listed error's message becomes the key and any further errors are dropped.
                var serviceErrors = JsonSerializer.Deserialize<ApiServiceErrors>(aex.Content, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                var firstError = serviceErrors?.Errors?.FirstOrDefault();
                var messageKey = firstError?.Message;

                if (string.IsNullOrWhiteSpace(messageKey)) return aex.StatusCode.ToErrorResult();

                return new ErrorResult(messageKey);
            }
            catch (Exception)
            {
                return aex.StatusCode.ToErrorResult();
            }
        }
    }

    public static class ILoggerExtensions
    {
        /// <summary>
        /// Keys in this set are treated as non-faults and logged at Information instead of Error.
        /// </summary>
        private static readonly HashSet<string> NotFaults = ["PaymentRequired"];

        public static void LogError(
            this ILogger logger,
            ErrorResult errorResult)
        {
            // The message reads like "ApiError | Params: 404"; parameters are joined with commas
            // and no spaces.
            var message = $"{errorResult.ErrorKey} | Params: {string.Join(',', errorResult.ErrorParameters)}";
            logger.Log(NotFaults.Contains(errorResult.ErrorKey) ? LogLevel.Information : LogLevel.Error, message);
        }

        /// <summary>
        /// Unlike the overload above, this one always logs at Error and attaches the exception,
        /// even for keys in NotFaults.
        /// </summary>
        public static void LogError(
            this ILogger logger,
            Exception ex,
            ErrorResult errorResult)
        {
            var message = $"{errorResult.ErrorKey} | Params: {string.Join(',', errorResult.ErrorParameters)}";
            logger.LogError(ex, message);
        }
    }
}

namespace rallezo.Services.Extensions
{
    using Avalonia.Media;

    public static class TextAlignmentExtensions
    {
        /// <summary>
        /// Maps the four members by name; any other value falls back to Left.
        /// </summary>
        public static TextAlignment ToAvalonia(this Domain.Entities.TextAlignment alignment) => alignment switch
        {
            Domain.Entities.TextAlignment.Left => TextAlignment.Left,
            Domain.Entities.TextAlignment.Center => TextAlignment.Center,
            Domain.Entities.TextAlignment.Right => TextAlignment.Right,
            Domain.Entities.TextAlignment.Justify => TextAlignment.Justify,
            _ => TextAlignment.Left
        };

        /// <summary>
        /// The reverse mapping falls back to Left for any other Avalonia value, so such values do
        /// not survive a round trip.
        /// </summary>
        public static Domain.Entities.TextAlignment FromAvalonia(this TextAlignment alignment) => alignment switch
        {
            TextAlignment.Left => Domain.Entities.TextAlignment.Left,
            TextAlignment.Center => Domain.Entities.TextAlignment.Center,
            TextAlignment.Right => Domain.Entities.TextAlignment.Right,
            TextAlignment.Justify => Domain.Entities.TextAlignment.Justify,
            _ => Domain.Entities.TextAlignment.Left
        };
    }
}
