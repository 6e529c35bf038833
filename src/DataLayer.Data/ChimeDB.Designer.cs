#pragma warning disable 1591

namespace DataLayer.Data
{
	using System.Data.Linq;
	using System.Data.Linq.Mapping;
	using System.Data;
	using System.Collections.Generic;
	using System.Linq.Expressions;
	using System.ComponentModel;
	using System;

	[global::System.Data.Linq.Mapping.TableAttribute(Name="dbo.Sessions")]
	public partial class Session : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _SessionID;
		
		private int _QueueID;
		
		private int _SeekerID;
		
		private int _QuestionID;
		
		private System.DateTime _SessionStartTime;
		
		private System.Nullable<System.DateTime> _StartedRoutingUTC;
		
		private System.Nullable<System.DateTime> _SessionEndTime;
		
		private System.Nullable<System.TimeSpan> _WaitTime;
		
		private System.Nullable<System.TimeSpan> _ConnectedTime;
		
		private bool _Resolved;
		
		private System.Nullable<int> _TransferedFromQueueID;
		
		private System.Nullable<int> _TransferedToQueueID;
		
		private System.Nullable<int> _TransferredFromSessionID;
		
		private System.Nullable<int> _TransferredToSessionID;
		
		private System.Nullable<bool> _IsSample;
		
		private string _SessionsGUID;
		
		private string _IPAddress;
		
		private System.Nullable<bool> _IsWebSeeker;
		
		private string _MetaData;
		
		private int _SeekerStatus;
		
		private System.Nullable<int> _Rating;
		
		private string _Comment;
		
		private System.Nullable<double> _GuestCommentSentimentScore;
		
		private System.Nullable<double> _GuestAggregateSentimentScore;
		
		private System.Nullable<double> _AgentAggregateSentimentScore;
		
		private EntitySet<Message> _Messages;
		
		private EntitySet<SessionExpert> _SessionExperts;
		
		private EntitySet<UploadedFile> _UploadedFiles;
		
		private EntitySet<Session> _TransferredFromSessions;
		
		private EntitySet<Session> _TransferredToSessions;
		
		private EntitySet<SessionTagJoin> _SessionTagJoins;
		
		private EntitySet<SessionComment> _SessionComments;
		
		private EntitySet<BotSessionDeflection> _BotSessionDeflections;
		
		private EntityRef<Question> _Question;
		
		private EntityRef<Seeker> _Seeker;
		
		private EntityRef<Session> _TransferredFromSession;
		
		private EntityRef<Session> _TransferredToSession;
		
		private EntityRef<Queue> _Queue;
		
		private EntityRef<Queue> _TransferedFromQueue;
		
		private EntityRef<Queue> _TransferedToQueue;
		
		public Session()
		{
			this._Messages = new EntitySet<Message>(new Action<Message>(this.attach_Messages), new Action<Message>(this.detach_Messages));
			this._SessionExperts = new EntitySet<SessionExpert>(new Action<SessionExpert>(this.attach_SessionExperts), new Action<SessionExpert>(this.detach_SessionExperts));
			this._UploadedFiles = new EntitySet<UploadedFile>(new Action<UploadedFile>(this.attach_UploadedFiles), new Action<UploadedFile>(this.detach_UploadedFiles));
			this._TransferredFromSessions = new EntitySet<Session>(new Action<Session>(this.attach_TransferredFromSessions), new Action<Session>(this.detach_TransferredFromSessions));
			this._TransferredToSessions = new EntitySet<Session>(new Action<Session>(this.attach_TransferredToSessions), new Action<Session>(this.detach_TransferredToSessions));
			this._SessionTagJoins = new EntitySet<SessionTagJoin>(new Action<SessionTagJoin>(this.attach_SessionTagJoins), new Action<SessionTagJoin>(this.detach_SessionTagJoins));
			this._SessionComments = new EntitySet<SessionComment>(new Action<SessionComment>(this.attach_SessionComments), new Action<SessionComment>(this.detach_SessionComments));
			this._BotSessionDeflections = new EntitySet<BotSessionDeflection>(new Action<BotSessionDeflection>(this.attach_BotSessionDeflections), new Action<BotSessionDeflection>(this.detach_BotSessionDeflections));
			this._Question = default(EntityRef<Question>);
			this._Seeker = default(EntityRef<Seeker>);
			this._TransferredFromSession = default(EntityRef<Session>);
			this._TransferredToSession = default(EntityRef<Session>);
			this._Queue = default(EntityRef<Queue>);
			this._TransferedFromQueue = default(EntityRef<Queue>);
			this._TransferedToQueue = default(EntityRef<Queue>);
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SessionID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int SessionID
		{
			get
			{
				return this._SessionID;
			}
			set
			{
				if ((this._SessionID != value))
				{
					this.SendPropertyChanging();
					this._SessionID = value;
					this.SendPropertyChanged("SessionID");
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
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SeekerID", DbType="Int NOT NULL")]
		public int SeekerID
		{
			get
			{
				return this._SeekerID;
			}
			set
			{
				if ((this._SeekerID != value))
				{
					if (this._Seeker.HasLoadedOrAssignedValue)
					{
						throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
					}
					this.SendPropertyChanging();
					this._SeekerID = value;
					this.SendPropertyChanged("SeekerID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_QuestionID", DbType="Int NOT NULL")]
		public int QuestionID
		{
			get
			{
				return this._QuestionID;
			}
			set
			{
				if ((this._QuestionID != value))
				{
					if (this._Question.HasLoadedOrAssignedValue)
					{
						throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
					}
					this.SendPropertyChanging();
					this._QuestionID = value;
					this.SendPropertyChanged("QuestionID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SessionStartTime", DbType="DateTime NOT NULL")]
		public System.DateTime SessionStartTime
		{
			get
			{
				return this._SessionStartTime;
			}
			set
			{
				if ((this._SessionStartTime != value))
				{
					this.SendPropertyChanging();
					this._SessionStartTime = value;
					this.SendPropertyChanged("SessionStartTime");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_StartedRoutingUTC", DbType="DateTime NULL")]
		public System.Nullable<System.DateTime> StartedRoutingUTC
		{
			get
			{
				return this._StartedRoutingUTC;
			}
			set
			{
				if ((this._StartedRoutingUTC != value))
				{
					this.SendPropertyChanging();
					this._StartedRoutingUTC = value;
					this.SendPropertyChanged("StartedRoutingUTC");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SessionEndTime", DbType="DateTime NULL")]
		public System.Nullable<System.DateTime> SessionEndTime
		{
			get
			{
				return this._SessionEndTime;
			}
			set
			{
				if ((this._SessionEndTime != value))
				{
					this.SendPropertyChanging();
					this._SessionEndTime = value;
					this.SendPropertyChanged("SessionEndTime");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_WaitTime", DbType="Time")]
		public System.Nullable<System.TimeSpan> WaitTime
		{
			get
			{
				return this._WaitTime;
			}
			set
			{
				if ((this._WaitTime != value))
				{
					this.SendPropertyChanging();
					this._WaitTime = value;
					this.SendPropertyChanged("WaitTime");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ConnectedTime", DbType="Time")]
		public System.Nullable<System.TimeSpan> ConnectedTime
		{
			get
			{
				return this._ConnectedTime;
			}
			set
			{
				if ((this._ConnectedTime != value))
				{
					this.SendPropertyChanging();
					this._ConnectedTime = value;
					this.SendPropertyChanged("ConnectedTime");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Resolved", DbType="Bit NOT NULL")]
		public bool Resolved
		{
			get
			{
				return this._Resolved;
			}
			set
			{
				if ((this._Resolved != value))
				{
					this.SendPropertyChanging();
					this._Resolved = value;
					this.SendPropertyChanged("Resolved");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_TransferedFromQueueID", DbType="Int")]
		public System.Nullable<int> TransferedFromQueueID
		{
			get
			{
				return this._TransferedFromQueueID;
			}
			set
			{
				if ((this._TransferedFromQueueID != value))
				{
					if (this._TransferedFromQueue.HasLoadedOrAssignedValue)
					{
						throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
					}
					this.SendPropertyChanging();
					this._TransferedFromQueueID = value;
					this.SendPropertyChanged("TransferedFromQueueID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_TransferedToQueueID", DbType="Int")]
		public System.Nullable<int> TransferedToQueueID
		{
			get
			{
				return this._TransferedToQueueID;
			}
			set
			{
				if ((this._TransferedToQueueID != value))
				{
					if (this._TransferedToQueue.HasLoadedOrAssignedValue)
					{
						throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
					}
					this.SendPropertyChanging();
					this._TransferedToQueueID = value;
					this.SendPropertyChanged("TransferedToQueueID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_TransferredFromSessionID", DbType="Int")]
		public System.Nullable<int> TransferredFromSessionID
		{
			get
			{
				return this._TransferredFromSessionID;
			}
			set
			{
				if ((this._TransferredFromSessionID != value))
				{
					if (this._TransferredFromSession.HasLoadedOrAssignedValue)
					{
						throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
					}
					this.SendPropertyChanging();
					this._TransferredFromSessionID = value;
					this.SendPropertyChanged("TransferredFromSessionID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_TransferredToSessionID", DbType="Int")]
		public System.Nullable<int> TransferredToSessionID
		{
			get
			{
				return this._TransferredToSessionID;
			}
			set
			{
				if ((this._TransferredToSessionID != value))
				{
					if (this._TransferredToSession.HasLoadedOrAssignedValue)
					{
						throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
					}
					this.SendPropertyChanging();
					this._TransferredToSessionID = value;
					this.SendPropertyChanged("TransferredToSessionID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_IsSample", DbType="Bit")]
		public System.Nullable<bool> IsSample
		{
			get
			{
				return this._IsSample;
			}
			set
			{
				if ((this._IsSample != value))
				{
					this.SendPropertyChanging();
					this._IsSample = value;
					this.SendPropertyChanged("IsSample");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SessionsGUID", DbType="NVarChar(200) NOT NULL", CanBeNull=false)]
		public string SessionsGUID
		{
			get
			{
				return this._SessionsGUID;
			}
			set
			{
				if ((this._SessionsGUID != value))
				{
					this.SendPropertyChanging();
					this._SessionsGUID = value;
					this.SendPropertyChanged("SessionsGUID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_IPAddress", DbType="NVarChar(40)")]
		public string IPAddress
		{
			get
			{
				return this._IPAddress;
			}
			set
			{
				if ((this._IPAddress != value))
				{
					this.SendPropertyChanging();
					this._IPAddress = value;
					this.SendPropertyChanged("IPAddress");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_IsWebSeeker", DbType="Bit")]
		public System.Nullable<bool> IsWebSeeker
		{
			get
			{
				return this._IsWebSeeker;
			}
			set
			{
				if ((this._IsWebSeeker != value))
				{
					this.SendPropertyChanging();
					this._IsWebSeeker = value;
					this.SendPropertyChanged("IsWebSeeker");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_MetaData", DbType="NVarChar(MAX)")]
		public string MetaData
		{
			get
			{
				return this._MetaData;
			}
			set
			{
				if ((this._MetaData != value))
				{
					this.SendPropertyChanging();
					this._MetaData = value;
					this.SendPropertyChanged("MetaData");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SeekerStatus", DbType="Int NOT NULL")]
		public int SeekerStatus
		{
			get
			{
				return this._SeekerStatus;
			}
			set
			{
				if ((this._SeekerStatus != value))
				{
					this.SendPropertyChanging();
					this._SeekerStatus = value;
					this.SendPropertyChanged("SeekerStatus");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Rating", DbType="Int")]
		public System.Nullable<int> Rating
		{
			get
			{
				return this._Rating;
			}
			set
			{
				if ((this._Rating != value))
				{
					this.SendPropertyChanging();
					this._Rating = value;
					this.SendPropertyChanged("Rating");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Comment", DbType="NVarChar(2000)")]
		public string Comment
		{
			get
			{
				return this._Comment;
			}
			set
			{
				if ((this._Comment != value))
				{
					this.SendPropertyChanging();
					this._Comment = value;
					this.SendPropertyChanged("Comment");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_GuestCommentSentimentScore", DbType="Float")]
		public System.Nullable<double> GuestCommentSentimentScore
		{
			get
			{
				return this._GuestCommentSentimentScore;
			}
			set
			{
				if ((this._GuestCommentSentimentScore != value))
				{
					this.SendPropertyChanging();
					this._GuestCommentSentimentScore = value;
					this.SendPropertyChanged("GuestCommentSentimentScore");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_GuestAggregateSentimentScore", DbType="Float")]
		public System.Nullable<double> GuestAggregateSentimentScore
		{
			get
			{
				return this._GuestAggregateSentimentScore;
			}
			set
			{
				if ((this._GuestAggregateSentimentScore != value))
				{
					this.SendPropertyChanging();
					this._GuestAggregateSentimentScore = value;
					this.SendPropertyChanged("GuestAggregateSentimentScore");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_AgentAggregateSentimentScore", DbType="Float")]
		public System.Nullable<double> AgentAggregateSentimentScore
		{
			get
			{
				return this._AgentAggregateSentimentScore;
			}
			set
			{
				if ((this._AgentAggregateSentimentScore != value))
				{
					this.SendPropertyChanging();
					this._AgentAggregateSentimentScore = value;
					this.SendPropertyChanged("AgentAggregateSentimentScore");
				}
			}
		}

		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Session_Message", Storage="_Messages", ThisKey="SessionID", OtherKey="SessionID")]
		public EntitySet<Message> Messages
		{
			get
			{
				return this._Messages;
			}
			set
			{
				this._Messages.Assign(value);
			}
		}

		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Session_SessionExpert", Storage="_SessionExperts", ThisKey="SessionID", OtherKey="SessionID")]
		public EntitySet<SessionExpert> SessionExperts
		{
			get
			{
				return this._SessionExperts;
			}
			set
			{
				this._SessionExperts.Assign(value);
			}
		}

		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Session_UploadedFile", Storage="_UploadedFiles", ThisKey="SessionID", OtherKey="SessionId")]
		public EntitySet<UploadedFile> UploadedFiles
		{
			get
			{
				return this._UploadedFiles;
			}
			set
			{
				this._UploadedFiles.Assign(value);
			}
		}

		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Session_Session", Storage="_TransferredFromSessions", ThisKey="SessionID", OtherKey="TransferredFromSessionID")]
		public EntitySet<Session> TransferredFromSessions
		{
			get
			{
				return this._TransferredFromSessions;
			}
			set
			{
				this._TransferredFromSessions.Assign(value);
			}
		}

		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Session_Session1", Storage="_TransferredToSessions", ThisKey="SessionID", OtherKey="TransferredToSessionID")]
		public EntitySet<Session> TransferredToSessions
		{
			get
			{
				return this._TransferredToSessions;
			}
			set
			{
				this._TransferredToSessions.Assign(value);
			}
		}

		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Session_SessionTagJoin", Storage="_SessionTagJoins", ThisKey="SessionID", OtherKey="SessionID")]
		public EntitySet<SessionTagJoin> SessionTagJoins
		{
			get
			{
				return this._SessionTagJoins;
			}
			set
			{
				this._SessionTagJoins.Assign(value);
			}
		}

		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Session_SessionComment", Storage="_SessionComments", ThisKey="SessionID", OtherKey="SessionID")]
		public EntitySet<SessionComment> SessionComments
		{
			get
			{
				return this._SessionComments;
			}
			set
			{
				this._SessionComments.Assign(value);
			}
		}

		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Session_BotSessionDeflection", Storage="_BotSessionDeflections", ThisKey="SessionID", OtherKey="SessionId")]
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
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Question_Session", Storage="_Question", ThisKey="QuestionID", OtherKey="QuestionID", IsForeignKey=true)]
		public Question Question
		{
			get
			{
				return this._Question.Entity;
			}
			set
			{
				Question previousValue = this._Question.Entity;
				if (((previousValue != value) 
							|| (this._Question.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._Question.Entity = null;
						previousValue.Sessions.Remove(this);
					}
					this._Question.Entity = value;
					if ((value != null))
					{
						value.Sessions.Add(this);
						this._QuestionID = value.QuestionID;
					}
					else
					{
						this._QuestionID = default(int);
					}
					this.SendPropertyChanged("Question");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Seeker_Session", Storage="_Seeker", ThisKey="SeekerID", OtherKey="SeekerID", IsForeignKey=true)]
		public Seeker Seeker
		{
			get
			{
				return this._Seeker.Entity;
			}
			set
			{
				Seeker previousValue = this._Seeker.Entity;
				if (((previousValue != value) 
							|| (this._Seeker.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._Seeker.Entity = null;
						previousValue.Sessions.Remove(this);
					}
					this._Seeker.Entity = value;
					if ((value != null))
					{
						value.Sessions.Add(this);
						this._SeekerID = value.SeekerID;
					}
					else
					{
						this._SeekerID = default(int);
					}
					this.SendPropertyChanged("Seeker");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Session_Session", Storage="_TransferredFromSession", ThisKey="TransferredFromSessionID", OtherKey="SessionID", IsForeignKey=true)]
		public Session TransferredFromSession
		{
			get
			{
				return this._TransferredFromSession.Entity;
			}
			set
			{
				Session previousValue = this._TransferredFromSession.Entity;
				if (((previousValue != value) 
							|| (this._TransferredFromSession.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._TransferredFromSession.Entity = null;
						previousValue.TransferredFromSessions.Remove(this);
					}
					this._TransferredFromSession.Entity = value;
					if ((value != null))
					{
						value.TransferredFromSessions.Add(this);
						this._TransferredFromSessionID = value.SessionID;
					}
					else
					{
						this._TransferredFromSessionID = default(Nullable<int>);
					}
					this.SendPropertyChanged("TransferredFromSession");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Session_Session1", Storage="_TransferredToSession", ThisKey="TransferredToSessionID", OtherKey="SessionID", IsForeignKey=true)]
		public Session TransferredToSession
		{
			get
			{
				return this._TransferredToSession.Entity;
			}
			set
			{
				Session previousValue = this._TransferredToSession.Entity;
				if (((previousValue != value) 
							|| (this._TransferredToSession.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._TransferredToSession.Entity = null;
						previousValue.TransferredToSessions.Remove(this);
					}
					this._TransferredToSession.Entity = value;
					if ((value != null))
					{
						value.TransferredToSessions.Add(this);
						this._TransferredToSessionID = value.SessionID;
					}
					else
					{
						this._TransferredToSessionID = default(Nullable<int>);
					}
					this.SendPropertyChanged("TransferredToSession");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Queue_Session", Storage="_Queue", ThisKey="QueueID", OtherKey="QueueID", IsForeignKey=true)]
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
						previousValue.Sessions.Remove(this);
					}
					this._Queue.Entity = value;
					if ((value != null))
					{
						value.Sessions.Add(this);
						this._QueueID = value.QueueID;
					}
					else
					{
						this._QueueID = default(int);
					}
					this.SendPropertyChanged("Queue");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Queue_Session1", Storage="_TransferedFromQueue", ThisKey="TransferedFromQueueID", OtherKey="QueueID", IsForeignKey=true)]
		public Queue TransferedFromQueue
		{
			get
			{
				return this._TransferedFromQueue.Entity;
			}
			set
			{
				Queue previousValue = this._TransferedFromQueue.Entity;
				if (((previousValue != value) 
							|| (this._TransferedFromQueue.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._TransferedFromQueue.Entity = null;
						previousValue.TransferedFromSessions.Remove(this);
					}
					this._TransferedFromQueue.Entity = value;
					if ((value != null))
					{
						value.TransferedFromSessions.Add(this);
						this._TransferedFromQueueID = value.QueueID;
					}
					else
					{
						this._TransferedFromQueueID = default(Nullable<int>);
					}
					this.SendPropertyChanged("TransferedFromQueue");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="Queue_Session2", Storage="_TransferedToQueue", ThisKey="TransferedToQueueID", OtherKey="QueueID", IsForeignKey=true)]
		public Queue TransferedToQueue
		{
			get
			{
				return this._TransferedToQueue.Entity;
			}
			set
			{
				Queue previousValue = this._TransferedToQueue.Entity;
				if (((previousValue != value) 
							|| (this._TransferedToQueue.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._TransferedToQueue.Entity = null;
						previousValue.TransferedToSessions.Remove(this);
					}
					this._TransferedToQueue.Entity = value;
					if ((value != null))
					{
						value.TransferedToSessions.Add(this);
						this._TransferedToQueueID = value.QueueID;
					}
					else
					{
						this._TransferedToQueueID = default(Nullable<int>);
					}
					this.SendPropertyChanged("TransferedToQueue");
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
		
		private void attach_Messages(Message entity)
		{
			this.SendPropertyChanging();
			entity.Session = this;
		}
		
		private void detach_Messages(Message entity)
		{
			this.SendPropertyChanging();
			entity.Session = null;
		}

		private void attach_SessionExperts(SessionExpert entity)
		{
			this.SendPropertyChanging();
			entity.Session = this;
		}
		
		private void detach_SessionExperts(SessionExpert entity)
		{
			this.SendPropertyChanging();
			entity.Session = null;
		}
		
		private void attach_UploadedFiles(UploadedFile entity)
		{
			this.SendPropertyChanging();
			entity.Session = this;
		}
		
		private void detach_UploadedFiles(UploadedFile entity)
		{
			this.SendPropertyChanging();
			entity.Session = null;
		}
		
		private void attach_TransferredFromSessions(Session entity)
		{
			this.SendPropertyChanging();
			entity.TransferredFromSession = this;
		}
		
		private void detach_TransferredFromSessions(Session entity)
		{
			this.SendPropertyChanging();
			entity.TransferredFromSession = null;
		}
		
		private void attach_TransferredToSessions(Session entity)
		{
			this.SendPropertyChanging();
			entity.TransferredToSession = this;
		}
		
		private void detach_TransferredToSessions(Session entity)
		{
			this.SendPropertyChanging();
			entity.TransferredToSession = null;
		}
		
		private void attach_SessionTagJoins(SessionTagJoin entity)
		{
			this.SendPropertyChanging();
			entity.Session = this;
		}
		
		private void detach_SessionTagJoins(SessionTagJoin entity)
		{
			this.SendPropertyChanging();
			entity.Session = null;
		}
		
		private void attach_SessionComments(SessionComment entity)
		{
			this.SendPropertyChanging();
			entity.Session = this;
		}
		
		private void detach_SessionComments(SessionComment entity)
		{
			this.SendPropertyChanging();
			entity.Session = null;
		}
		
		private void attach_BotSessionDeflections(BotSessionDeflection entity)
		{
			this.SendPropertyChanging();
			entity.Session = this;
		}
		
		private void detach_BotSessionDeflections(BotSessionDeflection entity)
		{
			this.SendPropertyChanging();
			entity.Session = null;
		}
	}
}
