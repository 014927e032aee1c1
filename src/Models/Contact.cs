using Newtonsoft.Json;

namespace BranoMex.Models;

/// <summary>
/// One saved partner in the contact list. A deleted contact stays in the list with DeletedUtc set,
/// so that the deletion syncs like any other change; ModifiedUtc orders the changes.
/// </summary>
public class Contact
{
    /// <summary>
    /// The partner's nine-digit ID; contacts merge by it.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// The name the user gave the contact.
    /// </summary>
    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// The group the contact is shown under, or null.
    /// </summary>
    [JsonProperty("group")]
    public string? Group { get; set; }

    /// <summary>
    /// The MAC address that wake-on-LAN sends to, or null.
    /// </summary>
    [JsonProperty("macAddress")]
    public string? MacAddress { get; set; }

    /// <summary>
    /// Null while the contact is not deleted.
    /// </summary>
    [JsonProperty("deletedUtc")]
    public DateTime? DeletedUtc { get; set; }

    /// <summary>
    /// The time of the last change; the later side wins when contact lists merge.
    /// </summary>
    [JsonProperty("modifiedUtc")]
    public DateTime ModifiedUtc { get; set; }

    /// <summary>
    /// Marks the contact as changed now.
    /// </summary>
    public void Touch()
    {
        ModifiedUtc = DateTime.UtcNow;
    }
}
