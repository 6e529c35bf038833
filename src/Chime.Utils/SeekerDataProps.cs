using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Chime.Utils
{
    /// <summary>
    /// The known keys of a guest's data (<see cref="SeekerDataDictionary"/>). The admin lists them as template
    /// variables (field name = description, value = key).
    /// </summary>
    public static class SeekerDataProps
    {
        public const string IPAddress = "ip";
        public const string Locale = "locale";
        public const string Question = "question";
        public const string SkillTags = "skillTags";
        public const string RolloverFromQueue = "rolloverFromQueue";
        public const string RolloverFromSession = "rolloverFromSession";
        public const string ReferrerUrl = "referrerURL";
        public const string Email = "email";
        public const string SamAccountName = "samaccountName";
        public const string SipUri = "sip";
        public const string FirstName = "firstName";
        public const string LastName = "lastName";
        public const string DisplayName = "SeekerDN";
        public const string WebVisitor = "webVisitor";
        public const string ChatType = "chatType";
        public const string Platform = "platform";
        public const string Country = "country";
        public const string EntryPoint = "entryPoint";
        public const string AadObjectId = "AadObjectId";
        public const string OffsetMinutes = "seekerOffsetMinutes";
        public const string DomainAuthenticated = "domainAuthenticated";
        public const string SessionGuid = "sessionGuid";
        public const string DeflectionReason = "DeflectionReason";
        public const string AutoDeflected = "AutoDeflected";

        /// <summary>
        /// All the keys above.
        /// </summary>
        public static IReadOnlyList<string> AllKeys { get; } = typeof(SeekerDataProps)
            .GetFields(BindingFlags.Static | BindingFlags.Public)
            .Where(f => f.IsLiteral && f.FieldType == typeof(string))
            .Select(f => (string)f.GetRawConstantValue())
            .ToList();

        /// <summary>
        /// The page the guest started the chat from, or the empty string.
        /// </summary>
        public static string GetReferrerUrl(SeekerDataDictionary seekerData)
        {
            return seekerData?.Get(ReferrerUrl) ?? string.Empty;
        }

        /// <summary>
        /// The guest's skill (routing) tags, separated by ';', or null when there are none.
        /// </summary>
        public static string GetSeekerSkillTags(this SeekerDataDictionary seekerData)
        {
            var tags = seekerData?.Get(SkillTags);
            return string.IsNullOrEmpty(tags) ? null : tags;
        }
    }
}
