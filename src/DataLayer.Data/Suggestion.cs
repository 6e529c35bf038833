/*
 * Maps a dbo.Suggestions row for LINQ to SQL and links it both ways to its parents (Expert,
 * Language, Queue) and to its SuggestionVote and SuggestionBestMatchJoin children. Each parent
 * reference owns one key column: Queue sets QueueID, Language sets LanguageID and Expert sets
 * CreatedByUserID. Once a reference is loaded or assigned, writing its key directly throws. Parent
 * setters move this object from the old parent's Suggestions collection to the new one's. The
 * child sets call the attach and detach methods when items are added or removed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data;
using System.Linq.Expressions;
using System.ComponentModel.DataAnnotations;
namespace DataLayer.Data
{
	/// <summary>
	/// MetadataType makes data-annotation attributes declared on SuggestionMetadata apply to the
	/// matching properties of this class.
	/// </summary>
	[global::System.Data.Linq.Mapping.TableAttribute(Name="dbo.Suggestions")]
	[MetadataType(typeof(SuggestionMetadata))]
	public class Suggestion : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		/// <summary>
		/// Shared by every changing notification; its empty property name means listeners are not
		/// told which property is about to change.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _SuggestionID;
		
		private int _QueueID;
		
		private string _Name;
		
		private string _Description;
		
		private string _ExternalLink;
		
		private int _Priority;
		
		private int _LanguageID;
		
		private int _CreatedByUserID;
		
		private System.DateTime _CreatedDate;
		
		private bool _IsArchived;
		
		private int _SuggestionType;
		
		private EntitySet<SuggestionVote> _SuggestionVotes;
		
		private EntitySet<SuggestionBestMatchJoin> _SuggestionBestMatchJoins;
		
		private EntityRef<Expert> _Expert;
		
		private EntityRef<Language> _Language;
		
		private EntityRef<Queue> _Queue;

		public Suggestion()
		{
			// The callbacks run whenever an item enters or leaves a set, so adding a vote here
			// also sets that vote's Suggestion back to this object.
			this._SuggestionVotes = new EntitySet<SuggestionVote>(new Action<SuggestionVote>(this.attach_SuggestionVotes), new Action<SuggestionVote>(this.detach_SuggestionVotes));
			this._SuggestionBestMatchJoins = new EntitySet<SuggestionBestMatchJoin>(new Action<SuggestionBestMatchJoin>(this.attach_SuggestionBestMatchJoins), new Action<SuggestionBestMatchJoin>(this.detach_SuggestionBestMatchJoins));
			this._Expert = default(EntityRef<Expert>);
			this._Language = default(EntityRef<Language>);
			this._Queue = default(EntityRef<Queue>);
		}
		
		/// <summary>
		/// The database assigns the identity value, and AutoSync.OnInsert reads it back into this
		/// property after the row is inserted.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SuggestionID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int SuggestionID
		{
			get
			{
				return this._SuggestionID;
			}
			set
			{
				if ((this._SuggestionID != value))
				{
					// Raised before the write so that a change tracker listening to it can still
					// read the original value.
					this.SendPropertyChanging();
					this._SuggestionID = value;
					this.SendPropertyChanged("SuggestionID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_QueueID", DbType="Int NOT NULL")]
		public int QueueID
		{
			get
			{
				return this._QueueID;
			}
			set
			{
				if ((this._QueueID != value))
				{
					// Throws once Queue has been loaded or assigned; the key must then be changed
					// by assigning a different Queue.
					if (this._Queue.HasLoadedOrAssignedValue)
					{
						throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
					}
					this.SendPropertyChanging();
					this._QueueID = value;
					this.SendPropertyChanged("QueueID");
				}
			}
		}
		
		/// <summary>
		/// The column allows 50 characters; the setter does not check length, so a longer value
		/// only fails when written to the database.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Name", DbType="NVarChar(50)")]
		public string Name
		{
			get
			{
				return this._Name;
			}
			set
			{
				if ((this._Name != value))
				{
					this.SendPropertyChanging();
					this._Name = value;
					this.SendPropertyChanged("Name");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Description", DbType="NVarChar(250)")]
		public string Description
		{
			get
			{
				return this._Description;
			}
			set
			{
				if ((this._Description != value))
				{
					this.SendPropertyChanging();
					this._Description = value;
					this.SendPropertyChanged("Description");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ExternalLink", DbType="NVarChar(500)")]
		public string ExternalLink
		{
			get
			{
				return this._ExternalLink;
			}
			set
			{
				if ((this._ExternalLink != value))
				{
					this.SendPropertyChanging();
					this._ExternalLink = value;
					this.SendPropertyChanged("ExternalLink");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Priority", DbType="Int NOT NULL")]
		public int Priority
		{
			get
			{
				return this._Priority;
			}
			set
			{
				if ((this._Priority != value))
				{
					this.SendPropertyChanging();
					this._Priority = value;
					this.SendPropertyChanged("Priority");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_LanguageID", DbType="Int NOT NULL")]
		public int LanguageID
		{
			get
			{
				return this._LanguageID;
			}
			set
			{
				if ((this._LanguageID != value))
				{
					if (this._Language.HasLoadedOrAssignedValue)
					{
						throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
					}
					this.SendPropertyChanging();
					this._LanguageID = value;
					this.SendPropertyChanged("LanguageID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CreatedByUserID", DbType="Int NOT NULL")]
		public int CreatedByUserID
		{
			get
			{
				return this._CreatedByUserID;
			}
			set
			{
				if ((this._CreatedByUserID != value))
				{
					// CreatedByUserID is guarded by the Expert reference, because the Expert
					// association maps this column to ExpertID.
					if (this._Expert.HasLoadedOrAssignedValue)
					{
						throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
					}
					this.SendPropertyChanging();
					this._CreatedByUserID = value;
					this.SendPropertyChanged("CreatedByUserID");
				}
			}
		}
		
		/// <summary>
		/// Nothing here sets a value, so an unset date stays DateTime.MinValue, which lies below
		/// the range of a SQL DateTime column.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CreatedDate", DbType="DateTime NOT NULL")]
		public System.DateTime CreatedDate
		{
			get
			{
				return this._CreatedDate;
			}
			set
			{
				if ((this._CreatedDate != value))
				{
					this.SendPropertyChanging();
					this._CreatedDate = value;
					this.SendPropertyChanged("CreatedDate");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_IsArchived", DbType="Bit NOT NULL")]
		public bool IsArchived
		{
			get
			{
				return this._IsArchived;
			}
			set
			{
				if ((this._IsArchived != value))
				{
					this.SendPropertyChanging();
					this._IsArchived = value;
					this.SendPropertyChanged("IsArchived");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SuggestionType", DbType="Int NOT NULL")]
		public int SuggestionType
		{
			get
			{
				return this._SuggestionType;
			}
			set
			{
				if ((this._SuggestionType != value))
				{
					this.SendPropertyChanging();
					this._SuggestionType = value;
					this.SendPropertyChanged("SuggestionType");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Suggestion_SuggestionVote", Storage="_SuggestionVotes", ThisKey="SuggestionID", OtherKey="SuggestionID")]
		public EntitySet<SuggestionVote> SuggestionVotes
		{
			get
			{
				return this._SuggestionVotes;
			}
			set
			{
				// Assign replaces the contents of the existing set rather than the set object, so
				// the attach and detach callbacks still fire for each item.
				this._SuggestionVotes.Assign(value);
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Suggestion_SuggestionBestMatchJoin", Storage="_SuggestionBestMatchJoins", ThisKey="SuggestionID", OtherKey="SuggestionID")]
		public EntitySet<SuggestionBestMatchJoin> SuggestionBestMatchJoins
		{
			get
			{
				return this._SuggestionBestMatchJoins;
			}
			set
			{
				this._SuggestionBestMatchJoins.Assign(value);
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Expert_Suggestion", Storage="_Expert", ThisKey="CreatedByUserID", OtherKey="ExpertID", IsForeignKey=true)]
		public Expert Expert
		{
			get
			{
				return this._Expert.Entity;
			}
			set
			{
				Expert previousValue = this._Expert.Entity;
				// Runs on a real change, or on any assignment while the reference is untouched, so
				// assigning null the first time still marks it assigned.
				if (((previousValue != value) 
							|| (this._Expert.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						// The reference is cleared before removal. If the removal calls back into
						// this setter with null, it then finds nothing to change, and no loop
						// starts.
						this._Expert.Entity = null;
						previousValue.Suggestions.Remove(this);
					}
					// The new entity is stored before Add. A callback from Add that assigns the
					// same expert then sees an equal, assigned value and does nothing.
					this._Expert.Entity = value;
					if ((value != null))
					{
						value.Suggestions.Add(this);
						// The key follows the parent: an expert whose ExpertID is 12 makes
						// CreatedByUserID 12, and a null expert resets it to 0.
						this._CreatedByUserID = value.ExpertID;
					}
					else
					{
						this._CreatedByUserID = default(int);
					}
					this.SendPropertyChanged("Expert");
				}
			}
		}
		
		/// <summary>
		/// The key on the language side is LanguagesID, so LanguageID takes that value when a
		/// language is assigned.
		/// </summary>
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Language_Suggestion", Storage="_Language", ThisKey="LanguageID", OtherKey="LanguagesID", IsForeignKey=true)]
		public Language Language
		{
			get
			{
				return this._Language.Entity;
			}
			set
			{
				Language previousValue = this._Language.Entity;
				if (((previousValue != value) 
							|| (this._Language.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._Language.Entity = null;
						previousValue.Suggestions.Remove(this);
					}
					this._Language.Entity = value;
					if ((value != null))
					{
						value.Suggestions.Add(this);
						this._LanguageID = value.LanguagesID;
					}
					else
					{
						this._LanguageID = default(int);
					}
					this.SendPropertyChanged("Language");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Queue_Suggestion", Storage="_Queue", ThisKey="QueueID", OtherKey="QueueID", IsForeignKey=true)]
		public Queue Queue
		{
			get
			{
				return this._Queue.Entity;
			}
			set
			{
				Queue previousValue = this._Queue.Entity;
				if (((previousValue != value) 
							|| (this._Queue.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._Queue.Entity = null;
						previousValue.Suggestions.Remove(this);
					}
					this._Queue.Entity = value;
					if ((value != null))
					{
						value.Suggestions.Add(this);
						this._QueueID = value.QueueID;
					}
					else
					{
						// Without a queue the key falls back to 0, which only names a real row if
						// a queue with QueueID 0 exists.
						this._QueueID = default(int);
					}
					this.SendPropertyChanged("Queue");
				}
			}
		}
		
		public event PropertyChangingEventHandler PropertyChanging;
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		protected virtual void SendPropertyChanged(String propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		
		/// <summary>
		/// Runs when a vote is added to SuggestionVotes; it first flags this suggestion as
		/// changing, then points the vote back at it.
		/// </summary>
		private void attach_SuggestionVotes(SuggestionVote entity)
		{
			this.SendPropertyChanging();
			entity.Suggestion = this;
		}
		
		/// <summary>
		/// Runs when a vote leaves the set; it clears the vote's Suggestion so the vote no longer
		/// refers to this object.
		/// </summary>
		private void detach_SuggestionVotes(SuggestionVote entity)
		{
			this.SendPropertyChanging();
			entity.Suggestion = null;
		}
		
		/// <summary>
		/// Same pattern as the vote callbacks, applied to SuggestionBestMatchJoins.
		/// </summary>
		private void attach_SuggestionBestMatchJoins(SuggestionBestMatchJoin entity)
		{
			this.SendPropertyChanging();
			entity.Suggestion = this;
		}
		
		private void detach_SuggestionBestMatchJoins(SuggestionBestMatchJoin entity)
		{
			this.SendPropertyChanging();
			entity.Suggestion = null;
		}
	}
}
