/*
 * Carries a single session identifier as a plain settable property.
 */
using ChimeSH.Model.Common;
using Nancy;

namespace ChimeSH.Model.API
{
    public class SessionAPIModel
    {
        public int sessionID { get; set; }  
    }
    
}
