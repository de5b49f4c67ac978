namespace Elratix.APSCommon.WebApi.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Class that represents contat person data of APS user
    /// </summary>
    public class APSContact : APSResource
    {
        /// <summary>
        /// Gets or sets the additional name.
        /// </summary>
        /// <value>The additional name.</value>
        [JsonProperty("additionalName")]
        public string AdditionalName { get; set; }

        /// <summary>
        /// Serialized as a nested object under "addressPostal". It stays null when the key is
        /// absent or null in the JSON, and any missing address field likewise reads as null.
        /// APSAccount uses the same APSAddress type, so renaming a JsonProperty in that class
        /// changes the wire format of both accounts and contacts.
        /// </summary>
        [JsonProperty("addressPostal")]
        public APSAddress AddressPostal { get; set; }

        /// <summary>
        /// Gets or sets the name of the display.
        /// </summary>
        /// <value>The name of the display.</value>
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the email.
        /// </summary>
        /// <value>The email.</value>
        [JsonProperty("email")]
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets the name of the family.
        /// </summary>
        /// <value>The name of the family.</value>
        [JsonProperty("familyName")]
        public string FamilyName { get; set; }

        /// <summary>
        /// Gets or sets the full name.
        /// </summary>
        /// <value>The full name.</value>
        [JsonProperty("fullName")]
        public string FullName { get; set; }

        /// <summary>
        /// Gets or sets the name of the given.
        /// </summary>
        /// <value>The name of the given.</value>
        [JsonProperty("givenName")]
        public string GivenName { get; set; }

        /// <summary>
        /// Gets or sets the note.
        /// </summary>
        /// <value>The note.</value>
        [JsonProperty("note")]
        public string Note { get; set; }

        /// <summary>
        /// Gets or sets the name of the organization.
        /// </summary>
        /// <value>The name of the organization.</value>
        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }

        /// <summary>
        /// Gets or sets the organization unit.
        /// </summary>
        /// <value>The organization unit.</value>
        [JsonProperty("organizationUnit")]
        public string[] OrganizationUnit { get; set; }

        /// <summary>
        /// Gets or sets the tel cell.
        /// </summary>
        /// <value>The tel cell.</value>
        [JsonProperty("telCell")]
        public string TelCell { get; set; }

        /// <summary>
        /// Gets or sets the tel fax.
        /// </summary>
        /// <value>The tel fax.</value>
        [JsonProperty("telFax")]
        public string TelFax { get; set; }

        /// <summary>
        /// Gets or sets the tel home.
        /// </summary>
        /// <value>The tel home.</value>
        [JsonProperty("telHome")]
        public string TelHome { get; set; }

        /// <summary>
        /// Gets or sets the tel pager.
        /// </summary>
        /// <value>The tel pager.</value>
        [JsonProperty("telPager")]
        public string TelPager { get; set; }

        /// <summary>
        /// Gets or sets the tel voice.
        /// </summary>
        /// <value>The tel voice.</value>
        [JsonProperty("telVoice")]
        public string TelVoice { get; set; }

        /// <summary>
        /// Gets or sets the tel work.
        /// </summary>
        /// <value>The tel work.</value>
        [JsonProperty("telWork")]
        public string TelWork { get; set; }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the tz.
        /// </summary>
        /// <value>The tz.</value>
        [JsonProperty("tz")]
        public string Tz { get; set; }

        /// <summary>
        /// Gets or sets the URL.
        /// </summary>
        /// <value>The URL.</value>
        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
