/*
 * Holds one language's alert title and body. The parameterless and title/body constructors set the
 * language ID to 1, while the AlertContent constructor copies the stored row's LanguagesID.
 */
using DataLayer.Data;

namespace DataLayer.DTOs.Alert
{
    /// <summary>
    /// Title and body of an alert in one language.
    /// </summary>
    public class AlertContentModel
    {
        public AlertContentModel()
        {
            LanguageID = 1;
        }

        public AlertContentModel(string title, string body) : this()
        {
            Title = title;
            Body = body;
        }

        public AlertContentModel(AlertContent content)
        {
            LanguageID = content.LanguagesID;
            Title = content.Title;
            Body = content.Body;
        }

        public int LanguageID { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
    }
}
