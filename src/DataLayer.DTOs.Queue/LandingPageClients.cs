/*
 * Landing page client choices, where Both (3) is the bit sum of Web (1) and SkypeForBusiness (2).
 */
using System.Collections.Generic;

namespace DataLayer.DTOs.Queue
{
    public enum LandingPageClients
    {
        None = 0,
        Web = 1,
        SkypeForBusiness = 2,
        Both = 3
    }
}
