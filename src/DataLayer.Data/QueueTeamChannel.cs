/*
 * Maps one row of the dbo.QueueTeamChannels table to an object for LINQ to SQL, with one property
 * per column and a Queue reference resolved through QueueId. Every setter compares the new value
 * with the stored one. Only when they differ does it raise PropertyChanging, write the field and
 * raise PropertyChanged, which lets a DataContext track edits. QueueId and Queue share the
 * _QueueId field: setting Queue rewrites it, and once Queue is loaded or assigned, changing
 * QueueId directly throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data;
using System.Linq.Expressions;
namespace DataLayer.Data
{
	[global::System.Data.Linq.Mapping.TableAttribute(Name="dbo.QueueTeamChannels")]
	public class QueueTeamChannel : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		/// <summary>
		/// One instance with an empty property name is reused for every PropertyChanging event, so
		/// listeners learn that the object is about to change but not which property.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _ID;
		
		private int _QueueId;
		
		private string _TeamsChannelId;
		
		private string _ChannelName;
		
		private string _TeamId;
		
		private EntityRef<Queue> _Queue;

		public QueueTeamChannel()
		{
			// A default EntityRef holds no entity and reports no loaded or assigned value, so
			// QueueId stays freely settable until Queue is read or assigned.
			this._Queue = default(EntityRef<Queue>);
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int ID
		{
			get
			{
				return this._ID;
			}
			set
			{
				if ((this._ID != value))
				{
					this.SendPropertyChanging();
					this._ID = value;
					this.SendPropertyChanged("ID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_QueueId", DbType="Int NOT NULL")]
		public int QueueId
		{
			get
			{
				return this._QueueId;
			}
			set
			{
				if ((this._QueueId != value))
				{
					// Once the reference is set, the key can only change through the Queue
					// property, which keeps the key and the entity in step.
					if (this._Queue.HasLoadedOrAssignedValue)
					{
						throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
					}
					this.SendPropertyChanging();
					this._QueueId = value;
					this.SendPropertyChanged("QueueId");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_TeamsChannelId", DbType="NVarChar(250) NOT NULL", CanBeNull=false)]
		public string TeamsChannelId
		{
			get
			{
				return this._TeamsChannelId;
			}
			set
			{
				if ((this._TeamsChannelId != value))
				{
					this.SendPropertyChanging();
					this._TeamsChannelId = value;
					this.SendPropertyChanged("TeamsChannelId");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ChannelName", DbType="NVarChar(250) NOT NULL", CanBeNull=false)]
		public string ChannelName
		{
			get
			{
				return this._ChannelName;
			}
			set
			{
				if ((this._ChannelName != value))
				{
					this.SendPropertyChanging();
					this._ChannelName = value;
					this.SendPropertyChanged("ChannelName");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_TeamId", DbType="NVarChar(250) NULL")]
		public string TeamId
		{
			get
			{
				return this._TeamId;
			}
			set
			{
				if ((this._TeamId != value))
				{
					this.SendPropertyChanging();
					this._TeamId = value;
					this.SendPropertyChanged("TeamId");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Queue_QueueTeamChannel", Storage="_Queue", ThisKey="QueueId", OtherKey="QueueID", IsForeignKey=true)]
		public Queue Queue
		{
			get
			{
				return this._Queue.Entity;
			}
			set
			{
				Queue previousValue = this._Queue.Entity;
				// Also runs for an unchanged value if the reference was never loaded or assigned,
				// so assigning null to an untouched reference still marks it as assigned.
				if (((previousValue != value) 
							|| (this._Queue.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._Queue.Entity = null;
						// Queue holds a single QueueTeamChannels reference, not a collection, so
						// the old queue is cleared and the new one is pointed at this object.
						previousValue.QueueTeamChannels = null;
					}
					this._Queue.Entity = value;
					if ((value != null))
					{
						value.QueueTeamChannels = this;
						// The field is written rather than the property, so the foreign-key guard
						// does not throw. For example, a queue with QueueID 7 gives _QueueId 7,
						// and null resets it to 0.
						this._QueueId = value.QueueID;
					}
					else
					{
						this._QueueId = default(int);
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
	}
}
