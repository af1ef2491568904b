/*
 * Exposes an activation flow to data-bound views. User actions are forwarded to the flow, and
 * every visible string is resolved from the text catalog under the current locale. A null-named
 * PropertyChanged refreshes all bindings whenever the presentation or locale changes. After each
 * flow operation, CloseRequested may fire with 0 once the presentation is ready and needs no user
 * input. Support links leave through SupportRequested instead of being opened here.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace Evvovel.Arc.Activation.AvaloniaHost;
public sealed class ActivationViewModel:INotifyPropertyChanged
{
/// <summary>
/// completionRequested latches after the first automatic close request, so later ready states never
/// raise CloseRequested again.
/// </summary>
private readonly ArcActivationFlow flow;private readonly ArcActivationTextCatalog catalog;private readonly ArcConsumerConfiguration consumer;private string locale;private bool completionRequested;
/// <summary>
/// Without a consumer configuration, one for a product named "Product" is used, and the requested
/// locale is narrowed to the catalog's best match before any lookup. The PresentationChanged
/// subscription is never removed.
/// </summary>
public ActivationViewModel(ArcActivationFlow flow,ArcActivationTextCatalog catalog,string requestedLocale,bool reduceMotion,bool allowLanguageSelection,ArcConsumerConfiguration? consumer=null){this.flow=flow;this.catalog=catalog;this.consumer=consumer??ArcConsumerConfiguration.ForProduct("Product");locale=catalog.BestMatch(requestedLocale);ReduceMotion=reduceMotion;AllowLanguageSelection=allowLanguageSelection;flow.PresentationChanged+=(_,_)=>NotifyAll();}
public event PropertyChangedEventHandler? PropertyChanged;public event Action<int>? CloseRequested;public event Action<Uri>? SupportRequested;
public ArcActivationPresentation Presentation=>flow.Presentation;public IReadOnlyList<string> Locales=>catalog.Locales.ToArray();public string Locale=>locale;public bool ReduceMotion{get;}public bool AllowLanguageSelection{get;}
public string CodeText=>Presentation.DisplayCode;public string MaskedCode=>Presentation.MaskedCode;
/// <summary>
/// Rebuilt on every read so the product name follows the current locale; supplies productName,
/// supportName and publisherName placeholders to lookups.
/// </summary>
private IReadOnlyDictionary<string,object?> TextParameters=>new Dictionary<string,object?>{["productName"]=consumer.ProductDisplayName(locale),["supportName"]=consumer.SupportName,["publisherName"]=consumer.PublisherDisplayName};
public string ProductDisplayName=>consumer.ProductDisplayName(locale);
public string Title=>catalog.Resolve("app.title",locale,TextParameters);public string Subtitle=>catalog.Resolve("app.subtitle",locale,TextParameters);public string CodeLabel=>catalog.Resolve("field.code.label",locale,TextParameters);public string CodeHint=>catalog.Resolve("field.code.hint",locale,TextParameters);
/// <summary>
/// SupportText picks server-correlated or local wording from the presentation flag and adds
/// supportId to the usual placeholders, keyed ordinally.
/// </summary>
public string InputMessage=>catalog.Resolve(Presentation.InputSemanticCode,locale,TextParameters);public string StatusTitle=>catalog.Resolve(Presentation.TitleKey,locale,TextParameters);public string StatusMessage=>catalog.Resolve(Presentation.MessageKey,locale,TextParameters);public string SupportText=>catalog.Resolve(Presentation.SupportIdIsServerCorrelated?"support.id":"support.local_id",locale,TextParameters.Concat(new[]{new KeyValuePair<string,object?>("supportId",Presentation.SupportId)}).ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal));
public string SupportLinkLabel=>consumer.SupportLinkText(locale,catalog.Resolve("support.open",locale,TextParameters));public bool HasSupportLink=>consumer.SupportUri is not null;
public string ActivateLabel=>catalog.Resolve("action.activate",locale);public string RetryLabel=>catalog.Resolve("action.retry",locale);public string DifferentCodeLabel=>catalog.Resolve("action.different_code",locale);public string CancelLabel=>catalog.Resolve("action.cancel",locale);public string ContinueLabel=>catalog.Resolve("action.continue",locale);public string CheckStatusLabel=>catalog.Resolve("action.check_status",locale);public string CopySupportLabel=>catalog.Resolve("action.copy_support_id",locale);
public string LanguageLabel=>catalog.Resolve("field.language.label",locale);public string ProgressLabel=>catalog.Resolve("status.progress",locale);
/// <summary>
/// Online takes precedence; otherwise a verified local license reads as offline, anything else as
/// not connected.
/// </summary>
public string NetworkLabel=>catalog.Resolve(Presentation.IsOnline?"status.online":Presentation.HasVerifiedLocalLicense?"status.offline":"status.not_connected",locale);
public string SecureLabel=>catalog.Resolve("status.secure",locale);public string ReducedMotionLabel=>catalog.Resolve("accessibility.reduced_motion",locale);public string FooterSecurityLabel=>catalog.Resolve("footer.security",locale);
public string LocaleLabel(string value)=>catalog.Resolve("locale."+value,locale);
/// <summary>
/// Any value collapses to the catalog's best match; if that equals the current locale, nothing is
/// raised, avoiding a full refresh.
/// </summary>
public void SetLocale(string value){string next=catalog.BestMatch(value);if(string.Equals(next,locale,StringComparison.Ordinal))return;locale=next;NotifyAll();}
public void SetCodeInput(string value)=>flow.UpdateCodeInput(value);
/// <summary>
/// An existing license found at start is followed at once by a status check before closing is
/// considered.
/// </summary>
public async Task InitializeAsync(CancellationToken cancellationToken=default){await flow.InitializeAsync(cancellationToken);if(flow.Presentation.State==ArcActivationState.ExistingLicenseDetected)await flow.CheckStatusAsync(cancellationToken);RequestCloseWhenReady();}
public async Task ActivateAsync(CancellationToken cancellationToken=default){await flow.ActivateAsync(cancellationToken);RequestCloseWhenReady();}
/// <summary>
/// After a failed status check or with a verified local license, retrying re-checks status;
/// otherwise activation is repeated.
/// </summary>
public async Task RetryAsync(CancellationToken cancellationToken=default){if(flow.Presentation.State==ArcActivationState.StatusCheckFailed||flow.Presentation.HasVerifiedLocalLicense)await flow.CheckStatusAsync(cancellationToken);else await flow.ActivateAsync(cancellationToken);RequestCloseWhenReady();}
public async Task CheckStatusAsync(CancellationToken cancellationToken=default){await flow.CheckStatusAsync(cancellationToken);RequestCloseWhenReady();}
/// <summary>
/// Cancel tells the flow to cancel before reporting 2; OpenSupport does nothing without a
/// configured support URI.
/// </summary>
public void UseDifferentCode()=>flow.UseDifferentCode();public void OpenSupport(){if(consumer.SupportUri is Uri uri)SupportRequested?.Invoke(uri);}public void Continue()=>CloseRequested?.Invoke(0);public void Cancel(){flow.Cancel();CloseRequested?.Invoke(2);}
/// <summary>
/// A null property name tells bindings that every property changed.
/// </summary>
private void RequestCloseWhenReady(){if(completionRequested||!flow.Presentation.IsReady||flow.Presentation.RequiresUserInteraction)return;completionRequested=true;CloseRequested?.Invoke(0);}private void NotifyAll()=>PropertyChanged?.Invoke(this,new(null));private void Notify([CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new(name));
}
