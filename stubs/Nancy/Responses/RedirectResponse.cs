// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
namespace Nancy.Responses
{
    public class RedirectResponse : Response
    {
        public RedirectResponse(string location, RedirectType type = RedirectType.SeeOther)
        {
            Headers["Location"] = location;
            // The type argument is ignored here and every redirect is 303 See Other; Nancy's
            // RedirectResponse picks the status from the type it is given.
            StatusCode = HttpStatusCode.SeeOther;
        }

        public enum RedirectType
        {
            SeeOther
        }
    }
}
