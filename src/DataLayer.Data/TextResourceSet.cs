/*
 * Maps a named set of text resources in dbo.TextResourceSets for one language. The Language setter
 * only sets its reference and LanguageID. The TextResourceValues set calls
 * TextResourceValue.TextResourceSet on add and remove, so adding a value sets its
 * TextResourceSetId to this set's Id.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.TextResourceSets")]
    public partial class TextResourceSet
    {
        private EntityRef<Language> _Language;
        private EntitySet<TextResourceValue> _TextResourceValues;

        public TextResourceSet()
        {
            // Adding a value runs its TextResourceSet setter with this set, which sets
            // TextResourceSetId to this Id. Removing it assigns null, which sets that key to 0.
            _TextResourceValues = new EntitySet<TextResourceValue>(e => e.TextResourceSet = this, e => e.TextResourceSet = null);
        }

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int Id { get; set; }

        [Column(DbType = "NVarChar(250) NOT NULL", CanBeNull = false)]
        public string Name { get; set; }

        [Column(DbType = "NVarChar(500)")]
        public string Description { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int LanguageID { get; set; }

        [Association(Name = "Language_TextResourceSet", Storage = "_Language", ThisKey = "LanguageID", OtherKey = "LanguagesID", IsForeignKey = true)]
        public Language Language
        {
            get { return _Language.Entity; }
            set
            {
                // Returns for the same language once it is loaded or assigned; no collection on
                // Language is changed.
                if (_Language.Entity == value && _Language.HasLoadedOrAssignedValue)
                    return;
                _Language.Entity = value;
                // Language 2 gives LanguageID 2, and null gives 0.
                LanguageID = value != null ? value.LanguagesID : default(int);
            }
        }

        [Association(Name = "TextResourceSet_TextResourceValue", Storage = "_TextResourceValues", ThisKey = "Id", OtherKey = "TextResourceSetId")]
        public EntitySet<TextResourceValue> TextResourceValues
        {
            get { return _TextResourceValues; }
            // Assign replaces the values inside the existing set and keeps its callbacks.
            set { _TextResourceValues.Assign(value); }
        }
    }
}
