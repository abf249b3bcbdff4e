/*
 * Holds the fixed strings the NCA layer shares: key-type names in two spellings, dot-separated
 * error keys, prebuilt JSON reply bodies and locale codes. Every member is a compile-time constant
 * except SupportedLocales, a static list built once when the class is first used.
 */
using System.Collections.Generic;

namespace TalbeRa.ServiceCore.NCA
{
    static class Constants
    {
        public const bool UseEvrivexOnly = true;
        public const string EvrivexStore = "AKEvrivexStore";

        /// <summary>
        /// Each key type has a long form and a short form; the two pairs hold different values, so
        /// comparing a long form against a short one never matches.
        /// </summary>
        public const string KeyTypeSignature = "SIGNATURE";
        public const string KeyTypeAuthentication = "AUTHENTICATION";
        public const string MainAppletKeyTypeSignature = "SIGN";
        public const string MainAppletKeyTypeAuthentication = "AUTH";

        public const string SmartCardReadersList = "smart.card.readers.list";
        public const string StorageEmpty = "storage.empty";
        public const string SelectorInvalid = "selector.invalid";
        public const string StorageNotFound = "storage.not.found";
        public const string EntryNotFound = "entry.not.found";
        public const string PasswordInvalid = "invalid.password";
        public const string ActionCanceled = "action.canceled";

        /// <summary>
        /// These JSON bodies are sent as they are; every error body carries code "500" as a string,
        /// and only the message text differs between them.
        /// </summary>
        public const string GreetingVersionMessage = "{\"result\":{\"version\":\"1.3\"}}";
        public const string NotImplementedError = "{\"code\":\"500\",\"message\":\"Not implemented\"}";
        public const string InternalServerError = "{\"code\":\"500\",\"message\":\"Internal server error\"}";
        public const string NotSupportedModuleReply = "{\"code\":\"500\",\"message\":\"Module is not supported\"}";
        public const string NotSupportedMethodReply = "{\"code\":\"500\",\"message\":\"Method is not supported\"}";

        public const string LocaleRussian = "ru";
        public const string LocaleEnglish = "en";
        public const string LocaleKazakh = "kk";
        /// <summary>
        /// The default has the same value as LocaleEnglish, so falling back to it always gives a
        /// code that is in SupportedLocales.
        /// </summary>
        public const string LocaleDefault = "en";
        public const string LocaleNotSupported = "Locale not supported";

        /// <summary>
        /// The list repeats the three locale codes as literals rather than using the constants
        /// above, so adding a locale means changing both places.
        /// </summary>
        public static readonly List<string> SupportedLocales = new List<string> { "en", "kk", "ru" };
    }
}
