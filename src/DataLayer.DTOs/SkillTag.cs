/*
 * The transfer form of a BestMatch entry, used as a skill tag; null text and icon become empty
 * strings.
 */
using DataLayer.Data;

namespace DataLayer.DTOs
{
    public class SkillTag
    {
        public SkillTag() { }

        public SkillTag(BestMatch bestMatch)
        {
            this.BestMatchID = bestMatch.BestMatchID;
            this.Text = bestMatch.Text ?? string.Empty;
            this.Icon = bestMatch.Icon ?? string.Empty;
        }

        /// <summary>
        /// Also records the tag's position in a queue; the other constructors leave
        /// QueueSortingOrder at 0.
        /// </summary>
        public SkillTag(BestMatch bestMatch, int queueSortingOrder)
        {
            this.BestMatchID = bestMatch.BestMatchID;
            this.Text = bestMatch.Text ?? string.Empty;
            this.Icon = bestMatch.Icon ?? string.Empty;
            this.QueueSortingOrder = queueSortingOrder;
        }

        public int BestMatchID { get; set; }
        public string Text { get; set; }
        public string Icon { get; set; }
        public int QueueSortingOrder { get; set; }
    }
}
