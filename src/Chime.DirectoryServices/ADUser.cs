/*
 * Holds one directory user's name, contact, presence and chat fields, with value equality over the
 * eight string identity fields; Presence, ActiveChats, ChatCapacity and MaxChats are ignored by
 * Equals, GetHashCode and both operators.
 */
using System;

namespace Chime.DirectoryServices
{
    public class ADUser : IEquatable<ADUser>
    {
        public string CommonName { get; set; }
        public string DisplayName { get; set; }
        public string DistinguishedName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Email { get; set; }
        public string SipURI { get; set; }
        public string SAMAccountName { get; set; }
        public string Presence { get; set; }
        public int[] ActiveChats { get; set; }
        public string ChatCapacity { get; set; }
        public int MaxChats { get; set; }

        public bool Equals(ADUser other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;

            // Compares with ordinal, case-sensitive string.Equals, where two null fields count as
            // equal, so users differing only in letter case are not equal.
            return string.Equals(CommonName, other.CommonName) && string.Equals(DisplayName, other.DisplayName) && string.Equals(DistinguishedName, other.DistinguishedName) && string.Equals(GivenName, other.GivenName) && string.Equals(Surname, other.Surname) && string.Equals(Email, other.Email) && string.Equals(SipURI, other.SipURI) && string.Equals(SAMAccountName, other.SAMAccountName);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Through this overload, objects of different runtime types, such as a subclass and an
            // ADUser, are never equal even with identical fields.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((ADUser)obj);
        }

        public override int GetHashCode()
        {
            // Overflow wraps instead of throwing; each step multiplies by 397 and XORs the next
            // field's hash, with null fields adding 0, covering the same fields Equals compares.
            unchecked
            {
                var hashCode = CommonName != null ? CommonName.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (DisplayName != null ? DisplayName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (DistinguishedName != null ? DistinguishedName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (GivenName != null ? GivenName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Surname != null ? Surname.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Email != null ? Email.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (SipURI != null ? SipURI.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (SAMAccountName != null ? SAMAccountName.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(ADUser left, ADUser right)
        {
            // Static object.Equals returns true when both are null and false when only one is,
            // before calling the overridden Equals.
            return Equals(left, right);
        }

        public static bool operator !=(ADUser left, ADUser right)
        {
            return !Equals(left, right);
        }
    }
}
