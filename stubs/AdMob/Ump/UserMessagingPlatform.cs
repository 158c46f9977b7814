// Stand-in for the ObraRen.AdMob UMP API (the Godot AdMob plugin's consent API): only the members
// the client calls. Consent is not required, no consent form is available and no privacy options
// are required.
using System;
using ObraRen.AdMob.Ump.Core;

namespace ObraRen.AdMob.Ump.Api
{
    public static class UserMessagingPlatform
    {
        public static ConsentInformation ConsentInformation { get; } = new();

        public static void LoadConsentForm(Action<ConsentForm> loaded, Action<FormError> failed) =>
            failed?.Invoke(new FormError("No consent form is available."));

        public static void ShowPrivacyOptionsForm(Action<FormError> dismissed) =>
            dismissed?.Invoke(new FormError("No privacy options form is available."));
    }

    public class ConsentRequestParameters
    {
    }
}

namespace ObraRen.AdMob.Ump.Core
{
    public class ConsentInformation
    {
        public enum ConsentStatus { Unknown, NotRequired, Required, Obtained }

        public enum PrivacyOptionsRequirementStatus { Unknown, NotRequired, Required }

        public ConsentStatus GetConsentStatus() => ConsentStatus.NotRequired;

        public PrivacyOptionsRequirementStatus GetPrivacyOptionsRequirementStatus() => PrivacyOptionsRequirementStatus.NotRequired;

        public bool GetIsConsentFormAvailable() => false;

        public void Update(ObraRen.AdMob.Ump.Api.ConsentRequestParameters parameters, Action updated, Action<FormError> failed) =>
            updated?.Invoke();
    }

    public class ConsentForm
    {
        public void Show(Action<FormError> dismissed) => dismissed?.Invoke(null);
    }

    public class FormError
    {
        public FormError(string message) => Message = message;
        public string Message { get; }
    }
}
