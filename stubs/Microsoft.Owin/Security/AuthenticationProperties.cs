// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        private const string IssuedUtcKey = ".issued";
        private const string ExpiresUtcKey = ".expires";
        private const string IsPersistentKey = ".persistent";
        private const string RedirectUriKey = ".redirect";
        private const string RefreshKey = ".refresh";

        public AuthenticationProperties()
            : this(null)
        {
        }

        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public IDictionary<string, string> Dictionary { get; }

        public bool IsPersistent
        {
            get => Dictionary.ContainsKey(IsPersistentKey);
            set => Set(IsPersistentKey, value ? string.Empty : null);
        }

        public string RedirectUri
        {
            get => Get(RedirectUriKey);
            set => Set(RedirectUriKey, value);
        }

        public DateTimeOffset? IssuedUtc
        {
            get => GetDate(IssuedUtcKey);
            set => Set(IssuedUtcKey, value?.ToString("r", CultureInfo.InvariantCulture));
        }

        public DateTimeOffset? ExpiresUtc
        {
            get => GetDate(ExpiresUtcKey);
            set => Set(ExpiresUtcKey, value?.ToString("r", CultureInfo.InvariantCulture));
        }

        public bool? AllowRefresh
        {
            get => bool.TryParse(Get(RefreshKey), out var refresh) ? refresh : (bool?)null;
            set => Set(RefreshKey, value?.ToString());
        }

        private string Get(string key) => Dictionary.TryGetValue(key, out var value) ? value : null;

        private DateTimeOffset? GetDate(string key) => DateTimeOffset.TryParseExact(Get(key), "r", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date) ? date : (DateTimeOffset?)null;

        private void Set(string key, string value)
        {
            if (value == null)
            {
                Dictionary.Remove(key);
            }
            else
            {
                Dictionary[key] = value;
            }
        }
    }
}
