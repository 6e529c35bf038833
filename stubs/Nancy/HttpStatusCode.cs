// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200,
        SeeOther = 303,
        BadRequest = 400,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        MethodNotAllowed = 405,
        NotAcceptable = 406,
        EnhanceYourCalm = 420,
        InternalServerError = 500,
        NotImplemented = 501
    }
}
