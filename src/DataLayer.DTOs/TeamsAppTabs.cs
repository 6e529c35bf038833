/*
 * Bit flags for Teams app tabs. SeekerLandingPage and ExpertGuestDashboard are aliases of 1 and 2,
 * so both tabs together are 3.
 */
using System;

namespace DataLayer.DTOs
{
    [Flags]
    public enum TeamsAppTabs
    {
        None = 0,
        QueueLandingPage = 1,
        GuestLandingPage = 2,
        SeekerLandingPage = QueueLandingPage, ExpertGuestDashboard = GuestLandingPage
    }
}
