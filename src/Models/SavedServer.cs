using System;

namespace PridaNix.Models
{
    /// <summary>
    /// Represents a saved SQL Server connection entry.
    /// </summary>
    public sealed class SavedServer
    {
        /// <summary>Display name shown in the server list.</summary>
        public string DisplayName { get; set; } = "";

        /// <summary>
        /// If set, shown instead of <see cref="DisplayName"/> as the navigator name.
        /// </summary>
        public string FriendlyName { get; set; } = "";

        /// <summary>First line shown in server navigators: alias when set, otherwise connection-derived server name.</summary>
        public string NavDisplayName =>
            !string.IsNullOrWhiteSpace(FriendlyName)
                ? FriendlyName.Trim()
                : DisplayName;

        public bool HasFriendlyName => !string.IsNullOrWhiteSpace(FriendlyName);

        /// <summary>
        /// Second line in navigators: the display name when an alias is set;
        /// otherwise the authentication type.
        /// </summary>
        public string NavSubtitle =>
            HasFriendlyName ? DisplayName : AuthType;

        /// <summary>Full connection string.</summary>
        public string ConnectionString { get; set; } = "";

        /// <summary>Authentication type: Windows or SQL Login.</summary>
        public string AuthType { get; set; } = "Windows";

        /// <summary>Date/time when this entry was added.</summary>
        public DateTime AddedDate { get; set; } = DateTime.Now;

        public override string ToString() => NavDisplayName;
    }
}
