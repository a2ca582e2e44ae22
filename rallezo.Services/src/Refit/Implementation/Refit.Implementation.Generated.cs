/*
 * Implements each rallezo.Services API interface with a private class that turns a method call
 * into an HTTP request through Refit's IRequestBuilder. Every method boxes its arguments into an
 * object array and asks the builder for a request function. The lookup key is the method name plus
 * a static array of parameter types. The method then runs that function with the class's
 * HttpClient, casts the returned task to the interface's declared result, and awaits it. The
 * classes keep no state beyond the client and builder given to their constructor, and nothing in
 * this file constructs them directly.
 */
#pragma warning disable
namespace Refit.Implementation
{
    using global::System;
    using global::System.Net.Http;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Collections.Generic;
    using global::System.Net.Http.Headers;
    using global::System.Reflection;
    using global::System.Runtime.Serialization;
    using global::System.Threading.Tasks;
    using global::System.Threading;
    using global::System.Text;
    using global::Refit;
    using global::Newtonsoft.Json;
#nullable enable
    
    #pragma warning disable
    
    // The container is excluded from coverage, skipped by the debugger and hidden from
    // IntelliSense. It is also tagged with PreserveAttribute from
    // rallezo.ServicesRefitInternalGenerated, as is every nested class below.
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::rallezo.ServicesRefitInternalGenerated.Preserve]
    #pragma warning restore
    [global::System.Reflection.Obfuscation(Exclude=true)]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal static class Generated
    {
        /// <summary>
        /// The empty body is enough. ModuleInitializer makes the method run when the module loads,
        /// and DynamicDependency with All tells the trimmer to keep every member of Generated,
        /// including the private nested classes.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        [global::System.Diagnostics.CodeAnalysis.DynamicDependency(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.All, typeof(Generated))]
        public static void Initialize()
        {
        }
    
        /// <inheritdoc />
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::rallezo.ServicesRefitInternalGenerated.Preserve]
        #pragma warning restore
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private class rallezoServicesBillingManagementIBillingManagementApi : global::rallezo.Services.BillingManagement.IBillingManagementApi
        {
            /// <summary>
            /// The HttpClient handed to every request function. Its base address and handlers come
            /// from whoever constructs this class, so requests go wherever that client points.
            /// </summary>
            public global::System.Net.Http.HttpClient Client { get; }
            /// <summary>
            /// Maps a method name plus parameter types to a function that builds, sends and parses
            /// the request. Every method of this class uses the same instance.
            /// </summary>
            readonly IRequestBuilder requestBuilder;
    
            /// <inheritdoc />
            public rallezoServicesBillingManagementIBillingManagementApi(HttpClient client, IRequestBuilder requestBuilder)
            {
                // Both values are stored as given, with no null check. A null builder therefore
                // fails only at the first method call, not here.
                Client = client;
                this.requestBuilder = requestBuilder;
            }
            
            /// <inheritdoc cref="global::rallezo.Services.BillingManagement.IBillingManagementApi.CreateManageLinkAsync" />
            public async Task<ApiResponse<global::rallezo.Services.BillingManagement.Models.ManageBillingLinkModel>> CreateManageLinkAsync(string authorization, global::rallezo.Services.BillingManagement.Models.ManageBillingLinkRequest request, CancellationToken ct)
            {
                // Arguments go in the same order as the interface parameters and as
                // ______typeParameters. The cancellation token is passed as the last element,
                // boxed like any other value.
                var ______arguments = new object[] { authorization, request, ct };
                // The string must equal the interface method name, and the type array lets the
                // builder tell overloads apart. The lookup runs again on every call; nothing here
                // caches the returned function.
                var ______func = requestBuilder.BuildRestResultFuncForMethod("CreateManageLinkAsync", ______typeParameters);
                // The cast must match the task type the builder produces for this method. A
                // different result type would throw InvalidCastException here, before anything is
                // awaited.
                var ______task = (Task<ApiResponse<global::rallezo.Services.BillingManagement.Models.ManageBillingLinkModel>>)______func(Client, ______arguments);
                // ConfigureAwait(false) lets the continuation inside this method run without the
                // caller's synchronization context. The caller's own await of this method is
                // unaffected.
                return await ______task.ConfigureAwait(false);
            }
            
            /// <summary>
            /// Built once per class and reused by every call. Its order (string, request, token)
            /// must stay in step with the arguments array in CreateManageLinkAsync.
            /// </summary>
            static readonly System.Type[] ______typeParameters = new System.Type[] { typeof(string), typeof(global::rallezo.Services.BillingManagement.Models.ManageBillingLinkRequest), typeof(CancellationToken) };
        }
        /// <inheritdoc />
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::rallezo.ServicesRefitInternalGenerated.Preserve]
        #pragma warning restore
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private class rallezoServicesLicenseILicenseApi : global::rallezo.Services.License.ILicenseApi
        {
            /// <summary>
            /// Same role as in the billing class: the client given to each request function this
            /// class builds.
            /// </summary>
            public global::System.Net.Http.HttpClient Client { get; }
            readonly IRequestBuilder requestBuilder;
    
            /// <inheritdoc />
            public rallezoServicesLicenseILicenseApi(HttpClient client, IRequestBuilder requestBuilder)
            {
                // Stored without checks, exactly as in the other classes.
                Client = client;
                this.requestBuilder = requestBuilder;
            }
            
            /// <inheritdoc cref="global::rallezo.Services.License.ILicenseApi.RefreshAsync" />
            public async Task<ApiResponse<global::rallezo.Services.License.Models.LicenseTokenModel>> RefreshAsync(string authorization, global::rallezo.Services.License.Models.LicenseRefreshRequest request, CancellationToken cancellationToken)
            {
                // The authorization string is forwarded unchanged; this class adds no prefix or
                // header of its own.
                var ______arguments = new object[] { authorization, request, cancellationToken };
                // Renaming the interface method without changing this string would make the
                // builder look up a name the interface no longer has.
                var ______func = requestBuilder.BuildRestResultFuncForMethod("RefreshAsync", ______typeParameters);
                var ______task = (Task<ApiResponse<global::rallezo.Services.License.Models.LicenseTokenModel>>)______func(Client, ______arguments);
                return await ______task.ConfigureAwait(false);
            }
            
            /// <summary>
            /// Must list the parameter types in the same order as the arguments array in
            /// RefreshAsync.
            /// </summary>
            static readonly System.Type[] ______typeParameters = new System.Type[] { typeof(string), typeof(global::rallezo.Services.License.Models.LicenseRefreshRequest), typeof(CancellationToken) };
        }
        /// <inheritdoc />
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::rallezo.ServicesRefitInternalGenerated.Preserve]
        #pragma warning restore
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private class rallezoServicesLicenseILicenseJwksApi : global::rallezo.Services.License.ILicenseJwksApi
        {
            public global::System.Net.Http.HttpClient Client { get; }
            readonly IRequestBuilder requestBuilder;
    
            /// <inheritdoc />
            public rallezoServicesLicenseILicenseJwksApi(HttpClient client, IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }
            
            /// <inheritdoc cref="global::rallezo.Services.License.ILicenseJwksApi.GetJwksJsonAsync" />
            public async Task<ApiResponse<string>> GetJwksJsonAsync(CancellationToken ct)
            {
                // Only the cancellation token is passed, so this method supplies no authorization
                // value to the request.
                var ______arguments = new object[] { ct };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetJwksJsonAsync", ______typeParameters);
                // The declared result is ApiResponse<string>, so the body comes back as text with
                // no model to map it to.
                var ______task = (Task<ApiResponse<string>>)______func(Client, ______arguments);
                return await ______task.ConfigureAwait(false);
            }
            
            /// <summary>
            /// A single-entry array, since the token is the only parameter.
            /// </summary>
            static readonly System.Type[] ______typeParameters = new System.Type[] { typeof(CancellationToken) };
        }
        /// <inheritdoc />
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::rallezo.ServicesRefitInternalGenerated.Preserve]
        #pragma warning restore
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private class rallezoServicesSubscriptionIMicrosoftStoreApi : global::rallezo.Services.Subscription.IMicrosoftStoreApi
        {
            public global::System.Net.Http.HttpClient Client { get; }
            readonly IRequestBuilder requestBuilder;
    
            /// <inheritdoc />
            public rallezoServicesSubscriptionIMicrosoftStoreApi(HttpClient client, IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }
            
            /// <inheritdoc cref="global::rallezo.Services.Subscription.IMicrosoftStoreApi.GetPurchaseKeyTicketAsync" />
            public async Task<ApiResponse<global::rallezo.Services.Subscription.PurchaseKeyTicketModel>> GetPurchaseKeyTicketAsync(string authorization, CancellationToken ct)
            {
                // Two arguments only: this call takes no request object.
                var ______arguments = new object[] { authorization, ct };
                // Uses the two-entry array ______typeParameters; LinkAsync has its own three-entry
                // array.
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetPurchaseKeyTicketAsync", ______typeParameters);
                var ______task = (Task<ApiResponse<global::rallezo.Services.Subscription.PurchaseKeyTicketModel>>)______func(Client, ______arguments);
                return await ______task.ConfigureAwait(false);
            }
            
            /// <inheritdoc cref="global::rallezo.Services.Subscription.IMicrosoftStoreApi.LinkAsync" />
            public async Task<ApiResponse<global::System.Collections.Generic.List<global::rallezo.Services.Subscription.LinkedEntitlementModel>>> LinkAsync(string authorization, global::rallezo.Services.Subscription.LinkSubscriptionsRequest request, CancellationToken ct)
            {
                // The usual shape for calls that send a request object: authorization string,
                // request, cancellation token.
                var ______arguments = new object[] { authorization, request, ct };
                // Each method must pass its own array. Handing the two-entry array here would
                // describe a signature LinkAsync does not have.
                var ______func = requestBuilder.BuildRestResultFuncForMethod("LinkAsync", ______typeParameters0);
                // The result is a list of linked entitlements wrapped in ApiResponse, so an empty
                // list and a failed call are told apart by the response, not the list.
                var ______task = (Task<ApiResponse<global::System.Collections.Generic.List<global::rallezo.Services.Subscription.LinkedEntitlementModel>>>)______func(Client, ______arguments);
                return await ______task.ConfigureAwait(false);
            }
            
            /// <summary>
            /// Matches GetPurchaseKeyTicketAsync: authorization and token.
            /// </summary>
            static readonly System.Type[] ______typeParameters = new System.Type[] { typeof(string), typeof(CancellationToken) };
            /// <summary>
            /// Matches LinkAsync: authorization, request, token.
            /// </summary>
            static readonly System.Type[] ______typeParameters0 = new System.Type[] { typeof(string), typeof(global::rallezo.Services.Subscription.LinkSubscriptionsRequest), typeof(CancellationToken) };
        }
        /// <inheritdoc />
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::rallezo.ServicesRefitInternalGenerated.Preserve]
        #pragma warning restore
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private class rallezoServicesSubscriptionIPaddleCheckoutApi : global::rallezo.Services.Subscription.IPaddleCheckoutApi
        {
            public global::System.Net.Http.HttpClient Client { get; }
            readonly IRequestBuilder requestBuilder;
    
            /// <inheritdoc />
            public rallezoServicesSubscriptionIPaddleCheckoutApi(HttpClient client, IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }
            
            /// <inheritdoc cref="global::rallezo.Services.Subscription.IPaddleCheckoutApi.CreateTransactionAsync" />
            public async Task<ApiResponse<global::rallezo.Services.Subscription.Models.CreatePaddleTransactionModel>> CreateTransactionAsync(string authorization, global::rallezo.Services.Subscription.Models.CreatePaddleTransactionRequest request, CancellationToken ct)
            {
                // Same argument layout as the other request-carrying calls; the request object is
                // the second element.
                var ______arguments = new object[] { authorization, request, ct };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("CreateTransactionAsync", ______typeParameters);
                // The cast type must match the interface's CreateTransactionAsync return type
                // exactly.
                var ______task = (Task<ApiResponse<global::rallezo.Services.Subscription.Models.CreatePaddleTransactionModel>>)______func(Client, ______arguments);
                return await ______task.ConfigureAwait(false);
            }
            
            /// <summary>
            /// Three entries, in the order of the arguments array above.
            /// </summary>
            static readonly System.Type[] ______typeParameters = new System.Type[] { typeof(string), typeof(global::rallezo.Services.Subscription.Models.CreatePaddleTransactionRequest), typeof(CancellationToken) };
        }
        /// <inheritdoc />
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::rallezo.ServicesRefitInternalGenerated.Preserve]
        #pragma warning restore
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private class rallezoServicesSubscriptionIProductsApi : global::rallezo.Services.Subscription.IProductsApi
        {
            public global::System.Net.Http.HttpClient Client { get; }
            readonly IRequestBuilder requestBuilder;
    
            /// <inheritdoc />
            public rallezoServicesSubscriptionIProductsApi(HttpClient client, IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }
            
            /// <inheritdoc cref="global::rallezo.Services.Subscription.IProductsApi.GetProductsAsync" />
            public async Task<ApiResponse<global::System.Collections.Generic.List<global::rallezo.Services.Subscription.Models.ProductForPurchaseModel>>> GetProductsAsync(string authorization, string currencyCode, string countryCode, string postalCode, CancellationToken ct)
            {
                // Four string values sit side by side, so the type array cannot catch a mix-up.
                // Swapping currencyCode and countryCode here would still match the signature and
                // send each value under the other parameter.
                var ______arguments = new object[] { authorization, currencyCode, countryCode, postalCode, ct };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetProductsAsync", ______typeParameters);
                var ______task = (Task<ApiResponse<global::System.Collections.Generic.List<global::rallezo.Services.Subscription.Models.ProductForPurchaseModel>>>)______func(Client, ______arguments);
                return await ______task.ConfigureAwait(false);
            }
            
            /// <summary>
            /// Four string entries followed by the token; the types alone do not distinguish the
            /// query values.
            /// </summary>
            static readonly System.Type[] ______typeParameters = new System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(CancellationToken) };
        }
        /// <inheritdoc />
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::rallezo.ServicesRefitInternalGenerated.Preserve]
        #pragma warning restore
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private class rallezoServicesUserDevicesIUserDevicesApi : global::rallezo.Services.UserDevices.IUserDevicesApi
        {
            public global::System.Net.Http.HttpClient Client { get; }
            readonly IRequestBuilder requestBuilder;
    
            /// <inheritdoc />
            public rallezoServicesUserDevicesIUserDevicesApi(HttpClient client, IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }
            
            /// <inheritdoc cref="global::rallezo.Services.UserDevices.IUserDevicesApi.GetDevicesAsync" />
            public async Task<ApiResponse<global::System.Collections.Generic.List<global::rallezo.Services.UserDevices.Models.UserDeviceModel>>> GetDevicesAsync(string authorization, bool includeRevoked, CancellationToken ct)
            {
                // includeRevoked is boxed into the object array as a bool, and the type array
                // lists typeof(bool) to match.
                var ______arguments = new object[] { authorization, includeRevoked, ct };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetDevicesAsync", ______typeParameters);
                var ______task = (Task<ApiResponse<global::System.Collections.Generic.List<global::rallezo.Services.UserDevices.Models.UserDeviceModel>>>)______func(Client, ______arguments);
                return await ______task.ConfigureAwait(false);
            }
            
            /// <inheritdoc cref="global::rallezo.Services.UserDevices.IUserDevicesApi.RevokeAsync" />
            public async Task<ApiResponse<object>> RevokeAsync(string authorization, System.Guid deviceId, CancellationToken ct)
            {
                // deviceId is a Guid value, boxed like the other arguments.
                var ______arguments = new object[] { authorization, deviceId, ct };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("RevokeAsync", ______typeParameters0);
                // ApiResponse<object> means the body, if any, is not mapped to a model.
                // global::System.Object and object are the same type.
                var ______task = (Task<ApiResponse<global::System.Object>>)______func(Client, ______arguments);
                return await ______task.ConfigureAwait(false);
            }
            
            /// <inheritdoc cref="global::rallezo.Services.UserDevices.IUserDevicesApi.UnrevokeAsync" />
            public async Task<ApiResponse<object>> UnrevokeAsync(string authorization, System.Guid deviceId, CancellationToken ct)
            {
                var ______arguments = new object[] { authorization, deviceId, ct };
                // Same shape as RevokeAsync. Only the method name string and its own type array
                // decide which interface method is resolved.
                var ______func = requestBuilder.BuildRestResultFuncForMethod("UnrevokeAsync", ______typeParameters1);
                var ______task = (Task<ApiResponse<global::System.Object>>)______func(Client, ______arguments);
                return await ______task.ConfigureAwait(false);
            }
            
            /// <summary>
            /// Authorization, include-revoked flag, token, in the order of GetDevicesAsync's
            /// arguments.
            /// </summary>
            static readonly System.Type[] ______typeParameters = new System.Type[] { typeof(string), typeof(bool), typeof(CancellationToken) };
            /// <summary>
            /// ______typeParameters0 and ______typeParameters1 hold the same types, but each method
            /// keeps its own field.
            /// </summary>
            static readonly System.Type[] ______typeParameters0 = new System.Type[] { typeof(string), typeof(System.Guid), typeof(CancellationToken) };
            static readonly System.Type[] ______typeParameters1 = new System.Type[] { typeof(string), typeof(System.Guid), typeof(CancellationToken) };
        }
        /// <inheritdoc />
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::rallezo.ServicesRefitInternalGenerated.Preserve]
        #pragma warning restore
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private class rallezoServicesUserIUserApi : global::rallezo.Services.User.IUserApi
        {
            public global::System.Net.Http.HttpClient Client { get; }
            readonly IRequestBuilder requestBuilder;
    
            /// <inheritdoc />
            public rallezoServicesUserIUserApi(HttpClient client, IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }
            
            /// <inheritdoc cref="global::rallezo.Services.User.IUserApi.GetAsync" />
            public async Task<ApiResponse<global::rallezo.Services.User.Models.UserModel>> GetAsync(string authorization, CancellationToken cancellationToken)
            {
                // UserService passes the full "Bearer <token>" string as authorization.
                var ______arguments = new object[] { authorization, cancellationToken };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetAsync", ______typeParameters);
                var ______task = (Task<ApiResponse<global::rallezo.Services.User.Models.UserModel>>)______func(Client, ______arguments);
                return await ______task.ConfigureAwait(false);
            }
            
            /// <inheritdoc cref="global::rallezo.Services.User.IUserApi.UpdateAsync" />
            public async Task<ApiResponse<global::rallezo.Services.User.Models.UserModel>> UpdateAsync(string authorization, global::rallezo.Services.User.Models.UpdateUserRequest request, CancellationToken cancellationToken)
            {
                // The request object is passed as given; this class neither validates nor copies
                // it.
                var ______arguments = new object[] { authorization, request, cancellationToken };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("UpdateAsync", ______typeParameters0);
                var ______task = (Task<ApiResponse<global::rallezo.Services.User.Models.UserModel>>)______func(Client, ______arguments);
                return await ______task.ConfigureAwait(false);
            }
            
            /// <summary>
            /// Used by GetAsync only.
            /// </summary>
            static readonly System.Type[] ______typeParameters = new System.Type[] { typeof(string), typeof(CancellationToken) };
            /// <summary>
            /// Used by UpdateAsync only; its middle entry is the UpdateUserRequest type.
            /// </summary>
            static readonly System.Type[] ______typeParameters0 = new System.Type[] { typeof(string), typeof(global::rallezo.Services.User.Models.UpdateUserRequest), typeof(CancellationToken) };
        }
    }
}
#pragma warning restore
