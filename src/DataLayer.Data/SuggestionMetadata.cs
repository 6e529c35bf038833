/*
 * Carries the validation rules for three Suggestion properties: Name is required and at most 50
 * characters, Description at most 250, ExternalLink at most 500.
 */
using System.ComponentModel.DataAnnotations;

namespace DataLayer.Data
{
    /// <summary>Data annotations of <see cref="Suggestion"/> (its [MetadataType]).</summary>
    public class SuggestionMetadata
    {
        [Required]
        [StringLength(50)]
        public string Name { get; set; }

        [StringLength(250)]
        public string Description { get; set; }

        [StringLength(500)]
        public string ExternalLink { get; set; }
    }
}
