/*
 * A value, label and tooltip triple for one directory search hit.
 */
namespace DataLayer.DTOs
{
    public class DirectorySearchResult
    {
        public string Value { get; set; }
        public string Label { get; set; }
        public string Tooltip { get; set; }
    }
}
