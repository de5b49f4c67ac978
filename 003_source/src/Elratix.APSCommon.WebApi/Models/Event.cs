namespace Elratix.APSCommon.WebApi.Models
{
    using System.Diagnostics.CodeAnalysis;
    using Newtonsoft.Json;

    /// <summary>
    /// Represents base event entity.
    /// </summary>
    public abstract class EventBase
    {
        /// <summary>
        /// Default namespace for events.
        /// </summary>
        protected const string EventNameBase = "http://aps-standard.org/core/events/";

        /// <summary>
        /// Initializes a new instance of the <see cref="EventBase"/> class.
        /// </summary>
        protected EventBase()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventBase"/> class.
        /// </summary>
        /// <param name="source">Event <see cref="APSResourceInfo"/>"/></param>
        /// <param name="eventName">Event name.</param>
        protected EventBase(APSResourceInfo source, string eventName)
        {
            EventId = GetEventType(eventName);
            // The reference is stored as passed, so later changes to that APSResourceInfo show
            // through this event.
            Source = source;
        }

        /// <summary>
        /// Gets or sets event identifier.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets event source.
        /// </summary>
        [JsonProperty("source")]
        public APSResourceInfo Source { get; set; }

        /// <summary>
        /// Gets or sets full event type name.
        /// </summary>
        [JsonProperty("event")]
        public string EventId { get; set; }

        /// <summary>
        /// Formats event name with default namespace.
        /// </summary>
        /// <param name="eventName">Event name.</param>
        /// <returns>Full event name.</returns>
        protected static string GetEventType(string eventName)
        {            
            // This is plain concatenation with no separator handling, so a leading slash in
            // eventName would produce "//" in the result. A null eventName gives the base
            // namespace alone, because C# concatenation treats null as empty.
            return EventNameBase + eventName;
        }
    }

    /// <summary>
    /// Represents base event entity.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validation in not necessary.")]
    public abstract class Event : EventBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Event"/> class.
        /// </summary>
        protected Event()
        {            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Event"/> class.
        /// </summary>
        /// <param name="source">Event <see cref="APSResourceInfo"/>"/></param> 
        /// <param name="eventName">Event name</param>
        /// <param name="handler"><see cref="Handler"/></param>        
        protected Event(APSResourceInfo source, string eventName, string handler)
            : base(source, eventName)
        {
            // No constructor sets Relation, so it stays null unless assigned. It has no
            // NullValueHandling.Ignore, so with default settings it is still written as
            // "relation": null.
            Handler = handler;
        }

        /// <summary>
        /// Gets or sets relation type for linking or unlinking operation. Valid only for 
        /// <see cref="ResourceLinkedEvent"/>, <see cref="ResourceUnlinkedEvent"/> and <see cref="AvailableEvent"/>
        /// </summary>
        [JsonProperty("relation")]
        public string Relation { get; set; }

        /// <summary>
        /// Gets or sets handler.        
        /// </summary>
        [JsonProperty("handler")]
        public string Handler { get; set; }
    }

    /// <summary>
    /// Represents changed event entity.
    /// </summary>
    public abstract class ChangedEvent : Event
    {
        /// <summary>
        /// Event name for type changed event.
        /// </summary>
        private const string EventName = "changed";

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangedEvent"/> class.
        /// </summary>
        protected ChangedEvent()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangedEvent"/> class.
        /// </summary>
        /// <param name="source">Event <see cref="APSResourceInfo"/>"/></param> 
        /// <param name="handler"><see cref="Handler"/></param>
        protected ChangedEvent(APSResourceInfo source, string handler)
            : base(source, EventName, handler)
        {
        }

        /// <summary>
        /// Gets event type.
        /// </summary>
        public static string EventType
        {
            // TypeChangedEvent and ResourceChangedEvent share this name, so EventId alone does not
            // tell them apart. The type-based one fills Source.Type and the resource-based one
            // fills Source.Id. Each call builds a new string, so compare by value, as == on string
            // does.
            get { return GetEventType(EventName); }
        }
    }

    /// <summary>
    /// Represents type changed event entity.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validation in not necessary.")]
    public class TypeChangedEvent : ChangedEvent
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TypeChangedEvent"/> class.
        /// </summary>
        public TypeChangedEvent()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TypeChangedEvent"/> class.
        /// </summary>
        /// <param name="type">Resource type.</param>
        /// <param name="handler">Event handler.</param>
        public TypeChangedEvent(string type, string handler) 
            : base(new APSResourceInfo { Type = type }, handler)
        {
        }
    }

    /// <summary>
    /// Represents resource changed event entity.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validation in not necessary.")]
    public class ResourceChangedEvent : ChangedEvent
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceChangedEvent"/> class.
        /// </summary>
        public ResourceChangedEvent()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceChangedEvent"/> class.
        /// </summary>
        /// <param name="resourceId">Resource URI.</param>
        /// <param name="handler">Event handler.</param>
        public ResourceChangedEvent(string resourceId, string handler) 
            : base(new APSResourceInfo { Id = resourceId }, handler)
        {
        }
    }

    /// <summary>
    /// Represents resource removed event entity.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validation in not necessary.")]
    public class ResourceRemovedEvent : Event
    {
        /// <summary>
        /// Event name for resource removed event.
        /// </summary>
        private const string EventName = "removed";

        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceRemovedEvent"/> class.
        /// </summary>
        public ResourceRemovedEvent()
        {            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceRemovedEvent"/> class.
        /// </summary>
        /// <param name="resourceId">Resource URI.</param>
        /// <param name="handler">Event handler.</param>
        public ResourceRemovedEvent(string resourceId, string handler) 
            : base(new APSResourceInfo { Id = resourceId }, EventName, handler)
        {
        }

        /// <summary>
        /// Gets event type.
        /// </summary>
        public static string EventType
        {
            get { return GetEventType(EventName); }
        }
    }

    /// <summary>
    /// Represents resource linked event entity.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validation in not necessary.")]
    public class ResourceLinkedEvent : Event
    {
        /// <summary>
        /// Event name for resource linked event.
        /// </summary>
        private const string EventName = "linked";

        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceLinkedEvent"/> class.
        /// </summary>
        public ResourceLinkedEvent()
        {            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceLinkedEvent"/> class.
        /// </summary>
        /// <param name="resourceId">Resource URI.</param>
        /// <param name="handler">Event handler.</param>
        public ResourceLinkedEvent(string resourceId, string handler) 
            : base(new APSResourceInfo { Id = resourceId }, EventName, handler)
        {
        }

        /// <summary>
        /// Gets event type.
        /// </summary>
        public static string EventType
        {
            get { return GetEventType(EventName); }
        }
    }

    /// <summary>
    /// Represents resource unlinked event entity.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validation in not necessary.")]
    public class ResourceUnlinkedEvent : Event
    {
        /// <summary>
        /// Event name for resource unlinked event.
        /// </summary>
        private const string EventName = "unlinked";

        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceUnlinkedEvent"/> class.
        /// </summary>
        public ResourceUnlinkedEvent()
        {            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceUnlinkedEvent"/> class.
        /// </summary>
        /// <param name="resourceId">Resource URI.</param>
        /// <param name="handler">Event handler.</param>
        public ResourceUnlinkedEvent(string resourceId, string handler) 
            : base(new APSResourceInfo { Id = resourceId }, EventName, handler)
        {
        }

        /// <summary>
        /// Gets event type.
        /// </summary>
        public static string EventType
        {
            get { return GetEventType(EventName); }
        }
    }

    /// <summary>
    /// Represents resource available event entity.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validation in not necessary.")]
    public class AvailableEvent : Event
    {
        /// <summary>
        /// Event name for resource available event.
        /// </summary>
        private const string EventName = "available";

        /// <summary>
        /// Initializes a new instance of the <see cref="AvailableEvent"/> class.
        /// </summary>
        public AvailableEvent()
        {            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AvailableEvent"/> class.
        /// </summary>
        /// <param name="apsType">Type of available service.</param>
        /// <param name="handler">Event handler.</param>
        public AvailableEvent(string apsType, string handler) 
            : base(new APSResourceInfo { Type = apsType }, EventName, handler)
        {
        }

        /// <summary>
        /// Gets event type.
        /// </summary>
        public static string EventType
        {
            get { return GetEventType(EventName); }
        }
    }
}
