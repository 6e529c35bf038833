/*
 * Maps a dbo.Languages row, with a required name, an RTL flag and the suggestions written in that
 * language.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.Languages")]
    public partial class Language
    {
        private EntitySet<Suggestion> _Suggestions;

        public Language()
        {
            // Adding a Suggestion sets its Language to this instance; removing it sets that
            // property to null.
            _Suggestions = new EntitySet<Suggestion>(e => e.Language = this, e => e.Language = null);
        }

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int LanguagesID { get; set; }

        [Column(DbType = "NVarChar(100) NOT NULL", CanBeNull = false)]
        public string Name { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool RTL { get; set; }

        /// <summary>
        /// The key here is LanguagesID, but the matching member on Suggestion is LanguageID.
        /// </summary>
        [Association(Name = "Language_Suggestion", Storage = "_Suggestions", ThisKey = "LanguagesID", OtherKey = "LanguageID")]
        public EntitySet<Suggestion> Suggestions
        {
            get { return _Suggestions; }
            set { _Suggestions.Assign(value); }
        }
    }
}
