/*
 * Holds only a guest's id, display name and e-mail address.
 */
namespace DataLayer.DTOs.Dashboard
{
    public class SeekerStub
    {
        public int SeekerID { get; set; }
        public string SeekerName { get; set; }
        public string SeekerEmail { get; set; }
    }
}
