/*
 * Extends NancyCookie by appending a SameSite attribute to the header text that ToString produces.
 * The attribute defaults to Strict, so the text ends in "; SameSite=Strict".
 */
using System;
using Nancy;

namespace ChimeSH.Modules
{
    /// <summary>A Nancy cookie that also carries the SameSite attribute.</summary>
    public class SameSiteCookie : NancyCookie
    {
        public SameSiteCookie(string name, string value, bool httpOnly, bool secure, DateTime? expires) : base(name, value, httpOnly, secure, expires)
        {
        }

        public SameSite SameSite { get; set; } = SameSite.Strict;

        public override string ToString() => base.ToString() + "; SameSite=" + SameSite;
    }
}
