namespace Chime.Enums
{
    /// <summary>
    /// A property of a directory user or group.
    /// <see cref="Property"/> is the Microsoft Graph attribute used in filters;
    /// <see cref="Display"/> names the property (and keys the dictionaries of looked-up values).
    /// The instances are compared by reference.
    /// </summary>
    public sealed class NameProperty
    {
        public static readonly NameProperty SipUri = new NameProperty("SIP URI", "userPrincipalName");
        public static readonly NameProperty DisplayName = new NameProperty("Display Name", "displayName");
        public static readonly NameProperty FirstName = new NameProperty("First Name", "givenName");
        public static readonly NameProperty LastName = new NameProperty("Last Name", "surname");
        public static readonly NameProperty Mail = new NameProperty("Mail", "mail");
        public static readonly NameProperty SamAccountName = new NameProperty("SAM Account Name", "userPrincipalName");
        public static readonly NameProperty CN = new NameProperty("CN", "displayName");
        public static readonly NameProperty Description = new NameProperty("Description", "description");
        public static readonly NameProperty UniqueName = new NameProperty("Unique Name", "id");

        private NameProperty(string display, string property)
        {
            Display = display;
            Property = property;
        }

        public string Display { get; }

        public string Property { get; }

        public override string ToString()
        {
            return Display;
        }
    }
}
