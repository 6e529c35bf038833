/*
 * Pairs a SuggestionType enum value with its name and refuses any id or name the enum does not
 * define, or an id and name that belong to different members.
 */
namespace DataLayer.DTOs
{
    using System;
    using Chime.Enums;

    public class SuggestionType
    {
        public int SuggestionTypeId;

        public string Name;

        public SuggestionType(int id, string name)
        {
            var data = Enum.GetValues(typeof(Chime.Enums.SuggestionType));
            // Array.IndexOf returns -1 for a missing value, below the lower bound of 0, so an id
            // with no enum member throws.
            if (Array.IndexOf(data, (Chime.Enums.SuggestionType)id) < data.GetLowerBound(0))
            {
                throw new ArgumentException("SuggestionType enum does not contain an entry for provided ID", nameof(id));
            }

            // The name must match an enum member name exactly, case included.
            if (Array.IndexOf(Enum.GetNames(typeof(Chime.Enums.SuggestionType)), name) < data.GetLowerBound(0))
            {
                throw new ArgumentException("SuggestionType enum does not contain an entry for provided Name", nameof(name));
            }

            string idEnumName = ((Chime.Enums.SuggestionType)id).ToString();
            // Both may exist yet belong to different members, so the id's own member name must
            // equal the given name.
            if (!idEnumName.Equals(name))
            {
                throw new ArgumentException(message: $"SuggestionType enum is expecting Name = {idEnumName} for ID = {id}, but Name = {name} was provided", innerException: null);
            }

            this.SuggestionTypeId = id;
            this.Name = name;
        }
    }
}
