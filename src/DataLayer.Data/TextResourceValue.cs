/*
 * Maps one text of dbo.TextResourceValues that belongs to a TextResourceSet, with a resource type
 * number, an optional content type and the text. Its setter keeps the reference, the set's
 * TextResourceValues and TextResourceSetId in step.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.TextResourceValues")]
    public partial class TextResourceValue
    {
        private EntityRef<TextResourceSet> _TextResourceSet;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int Id { get; set; }

        /// <summary>
        /// Matched against TextResourceSet.Id by the association below.
        /// </summary>
        [Column(DbType = "Int NOT NULL")]
        public int TextResourceSetId { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int ResourceType { get; set; }

        [Column(DbType = "NVarChar(100)")]
        public string ContentType { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string Text { get; set; }

        [Association(Name = "TextResourceSet_TextResourceValue", Storage = "_TextResourceSet", ThisKey = "TextResourceSetId", OtherKey = "Id", IsForeignKey = true)]
        public TextResourceSet TextResourceSet
        {
            get { return _TextResourceSet.Entity; }
            set
            {
                var previous = _TextResourceSet.Entity;
                // Returns on the same set once it is loaded or assigned. This ends the re-entry
                // caused by the set's add callback.
                if (previous == value && _TextResourceSet.HasLoadedOrAssignedValue)
                    return;
                // Cleared before Remove, whose callback assigns null here and then meets the
                // guard.
                _TextResourceSet.Entity = null;
                if (previous != null)
                    previous.TextResourceValues.Remove(this);
                _TextResourceSet.Entity = value;
                if (value != null)
                    value.TextResourceValues.Add(this);
                // A set with Id 15 gives 15, and null gives 0.
                TextResourceSetId = value != null ? value.Id : default(int);
            }
        }
    }
}
