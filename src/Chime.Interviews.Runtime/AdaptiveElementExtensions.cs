using System.Linq;
using AdaptiveCards;

namespace Chime.Interviews.Runtime
{
    public static class AdaptiveElementExtensions
    {
        /// <summary>
        /// Recurses only into containers and column sets; inputs inside other element kinds are not
        /// found.
        /// </summary>
        public static bool ContainsAdaptiveInput(this AdaptiveElement e)
        {
            if (e.Type.StartsWith("Input.")) return true;

            switch (e)
            {
                case AdaptiveContainer container:
                    return container.Items.Any(ContainsAdaptiveInput);
                case AdaptiveColumnSet columnSet:
                    return columnSet.Columns.SelectMany(c => c.Items).Any(ContainsAdaptiveInput);
                default:
                    return false;
            }
        }
    }
}
