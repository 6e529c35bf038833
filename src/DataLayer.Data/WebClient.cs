/*
 * Maps a dbo.WebClients row for LINQ to SQL: a name, a logo, custom CSS and form text, a page
 * title, and a set of bit flags, plus the WebClientJoin rows that refer to it by WebClientID.
 * Every scalar setter does nothing when the value is unchanged. Otherwise it raises
 * PropertyChanging, writes the field and raises PropertyChanged with the property name, so a
 * DataContext can track edits. The WebClientJoins set calls back into this class when items are
 * added or removed.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data;
using System.Linq.Expressions;

namespace DataLayer.Data
{
	[global::System.Data.Linq.Mapping.TableAttribute(Name="dbo.WebClients")]
	public class WebClient : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		/// <summary>
		/// Reused for every PropertyChanging event; the empty property name means listeners are
		/// told the object will change but not which property.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _WebClientID;
		
		private string _Name;
		
		/// <summary>
		/// Binary wraps the bytes of the Image column; it stays null until a logo is loaded or
		/// assigned.
		/// </summary>
		private System.Data.Linq.Binary _Logo;
		
		private string _CustomCSS;
		
		private bool _UsePrechatForm;
		
		private string _CustomForm;
		
		private bool _UseCustomForm;
		
		private bool _ValidateForm;
		
		private bool _EnableFileUpload;
		
		private bool _EnableSeekerRating;
		
		private bool _AuthenticateSeeker;
		
		private bool _ShowOutages;
		
		private bool _ShowQueueImage;
		
		private bool _ShowAgentImage;
		
		private System.Nullable<bool> _IsSample;
		
		private string _PageTitle;
		
		private bool _SoundEnabledByDefault;
		
		private bool _StartChatAutomatically;
		
		private bool _ShowQnA;
		
		/// <summary>
		/// Holds the WebClientJoin rows whose WebClientID matches this client; it is created in the
		/// constructor, so it is never null.
		/// </summary>
		private EntitySet<WebClientJoin> _WebClientJoins;

		public WebClient()
		{
			// Wires the attach and detach callbacks, so adding a join here also sets that join's
			// WebClient back to this object.
			this._WebClientJoins = new EntitySet<WebClientJoin>(new Action<WebClientJoin>(this.attach_WebClientJoins), new Action<WebClientJoin>(this.detach_WebClientJoins));
		}
		
		/// <summary>
		/// The database generates the identity, and AutoSync.OnInsert copies it into this property
		/// after insert; before that it reads 0.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_WebClientID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int WebClientID
		{
			get
			{
				return this._WebClientID;
			}
			set
			{
				if ((this._WebClientID != value))
				{
					// Raised before the field changes so a listener can capture the value being
					// replaced.
					this.SendPropertyChanging();
					this._WebClientID = value;
					this.SendPropertyChanged("WebClientID");
				}
			}
		}
		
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
		
		/// <summary>
		/// UpdateCheck.Never leaves this column out of the optimistic-concurrency comparison LINQ
		/// to SQL makes on update, so a change to the stored logo by someone else does not cause a
		/// conflict.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Logo", DbType="Image", UpdateCheck=global::System.Data.Linq.Mapping.UpdateCheck.Never)]
		public System.Data.Linq.Binary Logo
		{
			get
			{
				return this._Logo;
			}
			set
			{
				if ((this._Logo != value))
				{
					this.SendPropertyChanging();
					this._Logo = value;
					this.SendPropertyChanged("Logo");
				}
			}
		}
		
		/// <summary>
		/// NVarChar(MAX) puts no practical length limit on the stored text, unlike Name (50) and
		/// PageTitle (200).
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CustomCSS", DbType="NVarChar(MAX)")]
		public string CustomCSS
		{
			get
			{
				return this._CustomCSS;
			}
			set
			{
				if ((this._CustomCSS != value))
				{
					this.SendPropertyChanging();
					this._CustomCSS = value;
					this.SendPropertyChanged("CustomCSS");
				}
			}
		}
		
		/// <summary>
		/// Every bool flag maps to a Bit NOT NULL column and defaults to false on a new object;
		/// IsSample is the only nullable flag.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_UsePrechatForm", DbType="Bit NOT NULL")]
		public bool UsePrechatForm
		{
			get
			{
				return this._UsePrechatForm;
			}
			set
			{
				if ((this._UsePrechatForm != value))
				{
					this.SendPropertyChanging();
					this._UsePrechatForm = value;
					this.SendPropertyChanged("UsePrechatForm");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CustomForm", DbType="NVarChar(MAX)")]
		public string CustomForm
		{
			get
			{
				return this._CustomForm;
			}
			set
			{
				if ((this._CustomForm != value))
				{
					this.SendPropertyChanging();
					this._CustomForm = value;
					this.SendPropertyChanged("CustomForm");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_UseCustomForm", DbType="Bit NOT NULL")]
		public bool UseCustomForm
		{
			get
			{
				return this._UseCustomForm;
			}
			set
			{
				if ((this._UseCustomForm != value))
				{
					this.SendPropertyChanging();
					this._UseCustomForm = value;
					this.SendPropertyChanged("UseCustomForm");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ValidateForm", DbType="Bit NOT NULL")]
		public bool ValidateForm
		{
			get
			{
				return this._ValidateForm;
			}
			set
			{
				if ((this._ValidateForm != value))
				{
					this.SendPropertyChanging();
					this._ValidateForm = value;
					this.SendPropertyChanged("ValidateForm");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_EnableFileUpload", DbType="Bit NOT NULL")]
		public bool EnableFileUpload
		{
			get
			{
				return this._EnableFileUpload;
			}
			set
			{
				if ((this._EnableFileUpload != value))
				{
					this.SendPropertyChanging();
					this._EnableFileUpload = value;
					this.SendPropertyChanged("EnableFileUpload");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_EnableSeekerRating", DbType="Bit NOT NULL")]
		public bool EnableSeekerRating
		{
			get
			{
				return this._EnableSeekerRating;
			}
			set
			{
				if ((this._EnableSeekerRating != value))
				{
					this.SendPropertyChanging();
					this._EnableSeekerRating = value;
					this.SendPropertyChanged("EnableSeekerRating");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_AuthenticateSeeker", DbType="Bit NOT NULL")]
		public bool AuthenticateSeeker
		{
			get
			{
				return this._AuthenticateSeeker;
			}
			set
			{
				if ((this._AuthenticateSeeker != value))
				{
					this.SendPropertyChanging();
					this._AuthenticateSeeker = value;
					this.SendPropertyChanged("AuthenticateSeeker");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ShowOutages", DbType="Bit NOT NULL")]
		public bool ShowOutages
		{
			get
			{
				return this._ShowOutages;
			}
			set
			{
				if ((this._ShowOutages != value))
				{
					this.SendPropertyChanging();
					this._ShowOutages = value;
					this.SendPropertyChanged("ShowOutages");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ShowQueueImage", DbType="Bit NOT NULL")]
		public bool ShowQueueImage
		{
			get
			{
				return this._ShowQueueImage;
			}
			set
			{
				if ((this._ShowQueueImage != value))
				{
					this.SendPropertyChanging();
					this._ShowQueueImage = value;
					this.SendPropertyChanged("ShowQueueImage");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ShowAgentImage", DbType="Bit NOT NULL")]
		public bool ShowAgentImage
		{
			get
			{
				return this._ShowAgentImage;
			}
			set
			{
				if ((this._ShowAgentImage != value))
				{
					this.SendPropertyChanging();
					this._ShowAgentImage = value;
					this.SendPropertyChanged("ShowAgentImage");
				}
			}
		}
		
		/// <summary>
		/// Nullable, so the column has three states; the lifted != treats null and null as equal,
		/// so setting null twice raises no events.
		/// </summary>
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
		
		/// <summary>
		/// Limited to 200 characters by the column type; the setter itself accepts any length.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PageTitle", DbType="NVarChar(200)")]
		public string PageTitle
		{
			get
			{
				return this._PageTitle;
			}
			set
			{
				if ((this._PageTitle != value))
				{
					this.SendPropertyChanging();
					this._PageTitle = value;
					this.SendPropertyChanged("PageTitle");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SoundEnabledByDefault", DbType="Bit NOT NULL")]
		public bool SoundEnabledByDefault
		{
			get
			{
				return this._SoundEnabledByDefault;
			}
			set
			{
				if ((this._SoundEnabledByDefault != value))
				{
					this.SendPropertyChanging();
					this._SoundEnabledByDefault = value;
					this.SendPropertyChanged("SoundEnabledByDefault");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_StartChatAutomatically", DbType="Bit NOT NULL")]
		public bool StartChatAutomatically
		{
			get
			{
				return this._StartChatAutomatically;
			}
			set
			{
				if ((this._StartChatAutomatically != value))
				{
					this.SendPropertyChanging();
					this._StartChatAutomatically = value;
					this.SendPropertyChanged("StartChatAutomatically");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ShowQnA", DbType="Bit NOT NULL")]
		public bool ShowQnA
		{
			get
			{
				return this._ShowQnA;
			}
			set
			{
				if ((this._ShowQnA != value))
				{
					this.SendPropertyChanging();
					this._ShowQnA = value;
					this.SendPropertyChanged("ShowQnA");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="WebClient_WebClientJoin", Storage="_WebClientJoins", ThisKey="WebClientID", OtherKey="WebClientID")]
		public EntitySet<WebClientJoin> WebClientJoins
		{
			get
			{
				return this._WebClientJoins;
			}
			set
			{
				// Assign copies the given items into the existing set instead of replacing it, so
				// each entering or leaving item passes through the attach or detach callback.
				this._WebClientJoins.Assign(value);
			}
		}
		
		public event PropertyChangingEventHandler PropertyChanging;
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		/// <summary>
		/// Does nothing when no handler is attached; otherwise it sends the shared empty-name
		/// arguments.
		/// </summary>
		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		/// <summary>
		/// Allocates new arguments for each call, because each one carries the name of the property
		/// that changed.
		/// </summary>
		protected virtual void SendPropertyChanged(String propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		
		private void attach_WebClientJoins(WebClientJoin entity)
		{
			// Flags this client as changing before the join is re-pointed at it.
			this.SendPropertyChanging();
			entity.WebClient = this;
		}
		
		private void detach_WebClientJoins(WebClientJoin entity)
		{
			this.SendPropertyChanging();
			// Clears the join's WebClient when the join leaves WebClientJoins, after flagging this
			// client as changing.
			entity.WebClient = null;
		}
	}
}
