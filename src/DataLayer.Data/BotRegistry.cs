/*
 * Maps each row of the dbo.BotRegistry table to a LINQ to SQL entity with change notification.
 * Every scalar setter follows one order: return early when the value is equal, call a Changing
 * hook, raise PropertyChanging, store the field, raise PropertyChanged with the property's name,
 * then call a Changed hook. Two EntitySet collections hold child rows whose foreign keys match
 * this row's ID. Adding a child to a set or removing it runs an attach or detach callback, which
 * raises PropertyChanging and sets or clears that child's BotRegistry reference.
 */
#pragma warning disable 1591

namespace DataLayer.Data
{
	using System;
	using System.Data.Linq;
	using System.Data.Linq.Mapping;
	using System.Data;
	using System.Linq.Expressions;
	using System.ComponentModel;

	[global::System.Data.Linq.Mapping.TableAttribute(Name="dbo.BotRegistry")]
	public partial class BotRegistry : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		/// <summary>
		/// One shared instance is reused for every PropertyChanging raise, so listeners get an
		/// empty property name rather than the property that is changing.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _ID;
		
		private string _BotName;
		
		private string _BotId;
		
		private string _BotSecret;
		
		private string _Description;
		
		private System.DateTime _CreatedUtc;
		
		private bool _Archived;
		
		private EntitySet<QueueBot> _QueueBots;
		
		private EntitySet<BotSessionDeflection> _BotSessionDeflections;

		public BotRegistry()
		{
			// The sets are built with their callbacks before OnCreated runs, so a hook
			// implementation already sees usable, empty collections.
			this._QueueBots = new EntitySet<QueueBot>(new Action<QueueBot>(this.attach_QueueBots), new Action<QueueBot>(this.detach_QueueBots));
			this._BotSessionDeflections = new EntitySet<BotSessionDeflection>(new Action<BotSessionDeflection>(this.attach_BotSessionDeflections), new Action<BotSessionDeflection>(this.detach_BotSessionDeflections));
			OnCreated();
		}
		
		/// <summary>
		/// The database fills in this identity key, and AutoSync.OnInsert copies the new value back
		/// into the entity after an insert; a new instance holds 0 until then.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int ID
		{
			get
			{
				return this._ID;
			}
			set
			{
				// Assigning the current value raises no events and runs no hooks. For the string
				// properties, != compares contents, so an equal but separate string instance is
				// skipped too.
				if ((this._ID != value))
				{
					this.OnIDChanging(value);
					// PropertyChanging fires while the old value is still in the field, so a
					// listener can record it before it is overwritten.
					this.SendPropertyChanging();
					this._ID = value;
					this.SendPropertyChanged("ID");
					this.OnIDChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_BotName", DbType="NVarChar(250) NOT NULL", CanBeNull=false)]
		public string BotName
		{
			get
			{
				return this._BotName;
			}
			set
			{
				if ((this._BotName != value))
				{
					this.OnBotNameChanging(value);
					this.SendPropertyChanging();
					this._BotName = value;
					this.SendPropertyChanged("BotName");
					this.OnBotNameChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_BotId", DbType="NVarChar(250) NOT NULL", CanBeNull=false)]
		public string BotId
		{
			get
			{
				return this._BotId;
			}
			set
			{
				if ((this._BotId != value))
				{
					this.OnBotIdChanging(value);
					this.SendPropertyChanging();
					this._BotId = value;
					this.SendPropertyChanged("BotId");
					this.OnBotIdChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_BotSecret", DbType="NVarChar(250) NOT NULL", CanBeNull=false)]
		public string BotSecret
		{
			get
			{
				return this._BotSecret;
			}
			set
			{
				if ((this._BotSecret != value))
				{
					this.OnBotSecretChanging(value);
					this.SendPropertyChanging();
					this._BotSecret = value;
					this.SendPropertyChanged("BotSecret");
					this.OnBotSecretChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Description", DbType="NVarChar(250) NOT NULL", CanBeNull=false)]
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
					this.OnDescriptionChanging(value);
					this.SendPropertyChanging();
					this._Description = value;
					this.SendPropertyChanged("Description");
					this.OnDescriptionChanged();
				}
			}
		}
		
		/// <summary>
		/// No default is set here, so a new instance holds default(DateTime) until a caller assigns
		/// it.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CreatedUtc", DbType="DateTime NOT NULL")]
		public System.DateTime CreatedUtc
		{
			get
			{
				return this._CreatedUtc;
			}
			set
			{
				if ((this._CreatedUtc != value))
				{
					this.OnCreatedUtcChanging(value);
					this.SendPropertyChanging();
					this._CreatedUtc = value;
					this.SendPropertyChanged("CreatedUtc");
					this.OnCreatedUtcChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Archived", DbType="Bit NOT NULL")]
		public bool Archived
		{
			get
			{
				return this._Archived;
			}
			set
			{
				if ((this._Archived != value))
				{
					this.OnArchivedChanging(value);
					this.SendPropertyChanging();
					this._Archived = value;
					this.SendPropertyChanged("Archived");
					this.OnArchivedChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="BotRegistry_QueueBot", Storage="_QueueBots", ThisKey="ID", OtherKey="BotRegistryId")]
		public EntitySet<QueueBot> QueueBots
		{
			get
			{
				return this._QueueBots;
			}
			set
			{
				// Assign replaces the contents of the existing set rather than swapping the
				// reference, so the attach and detach callbacks still run for the items that are
				// added or removed.
				this._QueueBots.Assign(value);
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="BotRegistry_BotSessionDeflection", Storage="_BotSessionDeflections", ThisKey="ID", OtherKey="DeflectedByBotId")]
		public EntitySet<BotSessionDeflection> BotSessionDeflections
		{
			get
			{
				return this._BotSessionDeflections;
			}
			set
			{
				this._BotSessionDeflections.Assign(value);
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
		
		/// <summary>
		/// Unlike the changing event, each raise allocates new event args that carry the property's
		/// name.
		/// </summary>
		protected virtual void SendPropertyChanged(String propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		
		private void attach_QueueBots(QueueBot entity)
		{
			this.SendPropertyChanging();
			// Setting the child's back-reference after notifying keeps the child's side of the
			// relationship in step with the contents of this set.
			entity.BotRegistry = this;
		}
		
		private void detach_QueueBots(QueueBot entity)
		{
			this.SendPropertyChanging();
			// Clearing the reference on removal leaves the child with no BotRegistry, rather than
			// pointing at a parent that no longer lists it.
			entity.BotRegistry = null;
		}
		
		private void attach_BotSessionDeflections(BotSessionDeflection entity)
		{
			this.SendPropertyChanging();
			entity.BotRegistry = this;
		}
		
		private void detach_BotSessionDeflections(BotSessionDeflection entity)
		{
			this.SendPropertyChanging();
			entity.BotRegistry = null;
		}

		/// <summary>
		/// Partial hooks that no other part of the class implements are removed by the compiler,
		/// along with every call made to them.
		/// </summary>
		partial void OnCreated();
		partial void OnIDChanging(int value);
		partial void OnIDChanged();
		partial void OnBotNameChanging(string value);
		partial void OnBotNameChanged();
		partial void OnBotIdChanging(string value);
		partial void OnBotIdChanged();
		partial void OnBotSecretChanging(string value);
		partial void OnBotSecretChanged();
		partial void OnDescriptionChanging(string value);
		partial void OnDescriptionChanged();
		partial void OnCreatedUtcChanging(System.DateTime value);
		partial void OnCreatedUtcChanged();
		partial void OnArchivedChanging(bool value);
		partial void OnArchivedChanged();
	}
    #pragma warning restore 1591
}
