namespace DataLayer.DTOs
{
    using System.Collections.Generic;

    /// <summary>
    /// A DTO for Routing Tag Menu configuration.
    /// </summary>
    public class RoutingTagMenuSettings
    {
        public const int DefaultRoutingTagMenuTimeout = 60;

        private int _routingTagMenuTimeout;

        public bool ShowRoutingTagMenuLyncClient { get; set; }

        public bool ShowRoutingTagMenuWebClient { get; set; }

        /// <summary>
        /// Gets or sets the timeout for how long a client can wait on the Routing Tag menu before it auto-submits.
        /// </summary>
        public int RoutingTagMenuTimeout
        {
            get
            {
                return this._routingTagMenuTimeout;
            }

            set
            {
                // Guard to ensure sensible choice. 0 or negative timeout = default
                if (value <= 0)
                {
                    value = DefaultRoutingTagMenuTimeout;
                }

                this._routingTagMenuTimeout = value;
            }
        }

        /// <summary>
        /// Gets or sets Routing Tags as a key-value (<Id, DisplayName>) Dictionary.
        /// </summary>
        public Dictionary<int, string> RoutingTags { get; set; }

        public RoutingTagMenuSettings(QueueRecord queueDef)
        {
            this.ShowRoutingTagMenuLyncClient = queueDef.ShowRoutingTagMenuLyncClient;
            this.ShowRoutingTagMenuWebClient = queueDef.ShowRoutingTagMenuWebClient;
            // Goes through the setter, so a non-positive value from the queue record is replaced
            // by 60.
            this.RoutingTagMenuTimeout = queueDef.RoutingTagMenuTimeout;
            // A null RoutingTags on the record becomes an empty dictionary, so consumers never see
            // null.
            this.RoutingTags = queueDef.RoutingTags ?? new Dictionary<int, string>();
        }

        public RoutingTagMenuSettings()
        {
            this.RoutingTags = new Dictionary<int, string>();
            // Sets the field directly; the value already equals what the setter would store.
            this._routingTagMenuTimeout = DefaultRoutingTagMenuTimeout;
        }
    }
}
