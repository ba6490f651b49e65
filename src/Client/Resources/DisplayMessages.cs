/*
 * Exposes each user-facing message text as a static read-only property whose getter passes a fixed
 * resource key to I18NHelper.Localize, so nothing is cached here and every read looks the key up
 * in whatever language I18NHelper currently holds. A caller that reads a property before and after
 * I18NHelper.SetLanguageFromLocale can get two different strings. When the current language has no
 * entry for a key, the property yields an empty string rather than the key or an exception, so a
 * missing translation shows up as blank text.
 */
using Shared.Debug;

namespace Shared.Client.Resources {
	public static class DisplayMessages {
		/// <summary>
		/// These three share the same final key segment, AuthenticationFailed, and differ only by
		/// the prefix group, so each needs its full prefixed key in the locale bundle to resolve.
		/// </summary>
		internal static string CredentialsFailed => I18NHelper.Localize("AuthenticationDisplayMessages.AuthenticationFailed");
		internal static string CertificateFailed => I18NHelper.Localize("CertificateAuthenticationDisplayMessages.AuthenticationFailed");
		internal static string SamlFailed => I18NHelper.Localize("SamlAuthenticationDisplayMessages.AuthenticationFailed");

		/// <summary>
		/// Members marked internal can be read only from inside this assembly, while the public
		/// ones here and below are reachable from other assemblies as well; changing a modifier
		/// changes who can compile against the property, not the text it returns.
		/// </summary>
		internal static string ApiIncompatibleError => I18NHelper.Localize("DisplayMessages.ApiIncompatibleError");
		internal static string ControllerConnectionError => I18NHelper.Localize("DisplayMessages.ControllerConnectionError");
		internal static string CouldNotEstablishConnection => I18NHelper.Localize("DisplayMessages.CouldNotEstablishConnection");
		internal static string InternalError => I18NHelper.Localize("DisplayMessages.InternalError");
		public static string InvalidCertificateError => I18NHelper.Localize("DisplayMessages.InvalidCertificateError");
		internal static string InvalidIdentityProvider => I18NHelper.Localize("DisplayMessages.InvalidIdentityProvider");
		internal static string InvalidControllerUrl => I18NHelper.Localize("DisplayMessages.InvalidControllerUrl");
		internal static string NotAController => I18NHelper.Localize("DisplayMessages.NotAController");
		internal static string LicenseError => I18NHelper.Localize("DisplayMessages.LicenseError");
		internal static string OnBoardingFailedError => I18NHelper.Localize("DisplayMessages.OnBoardingFailedError");
		internal static string OnBoardingRequired => I18NHelper.Localize("DisplayMessages.OnBoardingRequired");
		internal static string LogoutUserTimedOut => I18NHelper.Localize("DisplayMessages.LogoutUserTimedOut");
		internal static string NoEntitlementToken => I18NHelper.Localize("DisplayMessages.NoEntitlementToken");
		internal static string LoginFailed => I18NHelper.Localize("DisplayMessages.LoginFailed");

		/// <summary>
		/// Certificate-related keys here all sit in the DisplayMessages group, while the key for
		/// CertificateFailed above is in a separate CertificateAuthenticationDisplayMessages group,
		/// so renaming one group in the bundle does not affect the other.
		/// </summary>
		internal static string CertificateSignError => I18NHelper.Localize("DisplayMessages.CertificateSignError");
		internal static string CertificateNotFound => I18NHelper.Localize("DisplayMessages.CertificateNotFound");
		internal static string CertificateNotSupported => I18NHelper.Localize("DisplayMessages.CertificateNotSupported");
		public static string CertificatePinNotValid => I18NHelper.Localize("DisplayMessages.CertificatePinNotValid");
		public static string CertificateGeneralError => I18NHelper.Localize("DisplayMessages.CertificateGeneralError");
		public static string CertificateCancelled => I18NHelper.Localize("DisplayMessages.CertificateCancelled");
		public static string CertificateReaderNotSupported => I18NHelper.Localize("DisplayMessages.CertificateReaderNotSupported");
		public static string CertificateLibraryError => I18NHelper.Localize("DisplayMessages.CertificateLibraryError");
		internal static string RadiusReEnter => I18NHelper.Localize("DisplayMessages.RadiusReEnter");

		internal static string InvalidOtp => I18NHelper.Localize("DisplayMessages.InvalidOtp");
		internal static string AdditionalAuthenticationFailed => I18NHelper.Localize("DisplayMessages.AdditionalAuthenticationFailed");
		internal static string InvalidPassword => I18NHelper.Localize("DisplayMessages.InvalidPassword");

		/// <summary>
		/// The SamlResponse group supplies a title, a status line and two closing texts; each is
		/// read separately, so a bundle that lacks one of them yields an empty string for that
		/// piece only.
		/// </summary>
		internal static string SamlHttpResponseTitle => I18NHelper.Localize("SamlResponse.Title");
		internal static string SamlHttpResponseSuccessfullyAuthenticated => I18NHelper.Localize("SamlResponse.SuccessfullyAuthenticated");
		internal static string SamlHttpResponseCloseWindow => I18NHelper.Localize("SamlResponse.CloseWindow");
		internal static string SamlHttpResponseClose => I18NHelper.Localize("SamlResponse.Close");

		internal static string DefaultOnBoardingOtpMessage => I18NHelper.Localize("DisplayMessages.DefaultOnBoardingOtpMessage");
		public static string DefaultOnBoardingOtpPushMessage => I18NHelper.Localize("DisplayMessages.DefaultOnBoardingOtpPushMessage");
		internal static string PleaseContactYourAdministrator => I18NHelper.Localize("DisplayMessages.PleaseContactYourAdministrator");

		public static string ClientUpdateStartError => I18NHelper.Localize("DisplayMessages.ClientUpdateStartError");
		public static string ClientUpdateServiceError => I18NHelper.Localize("DisplayMessages.ClientUpdateServiceError");

		/// <summary>
		/// Property names and keys differ here: FIDO2IncorrectKeyError and FIDO2InvalidPinError
		/// read keys without the Error suffix, so a search by property name will not find the
		/// bundle entry.
		/// </summary>
		internal static string FIDO2IncorrectKeyError => I18NHelper.Localize("DisplayMessages.FIDO2IncorrectKey");
		internal static string FIDO2UnsupportedPlatform => I18NHelper.Localize("DisplayMessages.FIDO2UnsupportedPlatform");
		internal static string FIDO2InvalidPinError => I18NHelper.Localize("DisplayMessages.FIDO2InvalidPin");
		internal static string FIDO2PinBlocked => I18NHelper.Localize("DisplayMessages.FIDO2PinBlocked");
		internal static string FIDO2InternalError => I18NHelper.Localize("DisplayMessages.FIDO2InternalError");
		internal static string FIDO2UserCancelled => I18NHelper.Localize("DisplayMessages.FIDO2UserCancelled");

		internal static string ProcessFailedToStart => I18NHelper.Localize("DisplayMessages.ProcessFailedToStart");

		/// <summary>
		/// From here down the keys use a lower-camel errorMessage prefix with dotted sub-groups, a
		/// different naming scheme from the DisplayMessages entries above, and the bundle must
		/// carry these exact strings.
		/// </summary>
		internal static string LoginValidationFailed => I18NHelper.Localize("errorMessage.empowerLogin.validationFailed");
		internal static string UnsupportedUrl => I18NHelper.Localize("errorMessage.empowerLogin.unsupportedUrl");
		internal static string LoginCertNotTrusted => I18NHelper.Localize("errorMessage.empowerLogin.certNotTrusted");

		internal static string DisplayNameNotEmpty => I18NHelper.Localize("errorMessage.displayName.noEmpty");
		internal static string DisplayNameNoSpecialChar => I18NHelper.Localize("errorMessage.displayName.noSpecialChar");

		/// <summary>
		/// These texts describe failures of requests between processes.
		/// </summary>
		internal static string JsonRpcErrorRequestFailed => I18NHelper.Localize("errorMessage.jsonRpc.requestFailed");
		/// <summary>
		/// The summary comment above attaches only to JsonRpcErrorRequestFailed; these remaining
		/// properties in the errorMessage.jsonRpc group carry no documentation of their own.
		/// </summary>
		internal static string JsonRpcErrorInternalError => I18NHelper.Localize("errorMessage.jsonRpc.internalError");
		internal static string JsonRpcErrorNotImplemented => I18NHelper.Localize("errorMessage.jsonRpc.notImplemented");
		internal static string JsonRpcErrorTimeout => I18NHelper.Localize("errorMessage.jsonRpc.timeout");
		internal static string JsonRpcFullUrlInvalid => I18NHelper.Localize("errorMessage.jsonRpc.fullUrlInvalid");
		internal static string JsonRpcBadUriFormat => I18NHelper.Localize("errorMessage.jsonRpc.badUriFormat");
		internal static string JsonRpcSamlStopServer => I18NHelper.Localize("errorMessage.jsonRpc.samlStopServer");
		internal static string JsonRpcUaRequestNotFound => I18NHelper.Localize("errorMessage.jsonRpc.uaRequestNotFound");
		internal static string JsonRpcLoginStateInvalid => I18NHelper.Localize("errorMessage.jsonRpc.loginStateInvalid");
		internal static string JsonRpcMimeStateInvalid => I18NHelper.Localize("errorMessage.jsonRpc.mimeStateInvalid");
	}
}
