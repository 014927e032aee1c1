using System.IO;
using BranoMex.Models;
using Newtonsoft.Json;

namespace BranoMex;

/// <summary>
/// Everything the program keeps between runs, saved as JSON by AppSettings. A new instance holds
/// the defaults.
/// </summary>
public class AppSettingsData
{
    /// <summary>How many partner IDs RememberPartnerId keeps.</summary>
    private const int MaxRecentPartnerIds = 10;

    /// <summary>Where recordings go when RecordingFolder is empty: BranoMex in the user's Videos folder.</summary>
    public static string DefaultRecordingFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "BranoMex");

    /// <summary>This machine's ID; empty until the relay assigns one.</summary>
    public string ClientId { get; set; } = string.Empty;

    /// <summary>The relay's WebSocket URL.</summary>
    public string ServerUrl { get; set; } = WebSocketManager.DefaultServerUrl;

    /// <summary>The UI language code ("en", "cs").</summary>
    public string Language { get; set; } = "en";

    /// <summary>"Light" or "Dark".</summary>
    public string Theme { get; set; } = "Light";

    /// <summary>"Auto", "RelayOnly", "LanOnly" or "P2POnly".</summary>
    public string TransportMode { get; set; } = "Auto";

    /// <summary>The host's frame rate cap; 0 is automatic.</summary>
    public int MaxFps { get; set; }

    /// <summary>"Auto", "DXGI" or "GDI".</summary>
    public string CaptureBackend { get; set; } = "Auto";

    /// <summary>"Auto", "H264" or "JPEG".</summary>
    public string VideoCodec { get; set; } = "Auto";

    /// <summary>The monitor the host shares; -1 is the primary monitor.</summary>
    public int MonitorIndex { get; set; } = -1;

    /// <summary>Minutes between update checks; 0 checks only at start.</summary>
    public int UpdateCheckIntervalMinutes { get; set; } = 60;

    /// <summary>The update manifest's URL, on the relay's host.</summary>
    public string UpdateUrl { get; set; } = WebSocketManager.DefaultServerUrl.Replace("wss://", "https://") + "/update.json";

    /// <summary>Whether the Pro tier checks for updates (the free tier always does).</summary>
    public bool AutoUpdateEnabled { get; set; } = true;

    /// <summary>Whether the program starts when the user logs on.</summary>
    public bool AutoStartOnLogin { get; set; }

    /// <summary>Whether closing the main window only hides it to the tray.</summary>
    public bool CloseToTray { get; set; }

    /// <summary>Whether each session window gets its own taskbar button; null (never chosen) counts as separate.</summary>
    public bool? SessionWindowsSeparateInTaskbar { get; set; }

    /// <summary>Whether viewers may ask for access without a password.</summary>
    public bool AllowConnectionRequests { get; set; } = true;

    /// <summary>Whether clipboard text and files are shared in a session.</summary>
    public bool ClipboardSyncEnabled { get; set; } = true;

    /// <summary>Whether the host sends its audio.</summary>
    public bool AudioEnabled { get; set; } = true;

    /// <summary>Whether the viewer records each session from its start.</summary>
    public bool AutoRecordSessions { get; set; }

    /// <summary>Where recordings go; empty means DefaultRecordingFolder.</summary>
    public string RecordingFolder { get; set; } = string.Empty;

    /// <summary>Whether DebugLog writes debug.log.</summary>
    public bool DiagnosticsEnabled { get; set; }

    /// <summary>Whether the viewer opens with the statistics overlay shown.</summary>
    public bool StatsHudByDefault { get; set; }

    /// <summary>Whether the first-start guide has been shown.</summary>
    public bool OnboardingShown { get; set; }

    /// <summary>Whether the "still running in the tray" balloon has been shown.</summary>
    public bool TrayHintShown { get; set; }

    /// <summary>Whether the OpenH264 download prompt has been shown.</summary>
    public bool OpenH264PromptShown { get; set; }

    /// <summary>The stored hash of the permanent password; empty when none is set.</summary>
    public string PermanentPasswordHash { get; set; } = string.Empty;

    /// <summary>Whether a permanent password is set.</summary>
    [JsonIgnore]
    public bool HasPermanentPassword => !string.IsNullOrEmpty(PermanentPasswordHash);

    /// <summary>The linked account's email; empty when no account is linked.</summary>
    public string AccountEmail { get; set; } = string.Empty;

    /// <summary>The linked account's display name.</summary>
    public string AccountDisplayName { get; set; } = string.Empty;

    /// <summary>Whether the linked account is an administrator.</summary>
    public bool AccountIsAdmin { get; set; }

    /// <summary>The account's refresh token, in the protected form AccountService hands over.</summary>
    public string AccountRefreshToken { get; set; } = string.Empty;

    /// <summary>The viewer toolbar's horizontal offset, restored in the next session.</summary>
    public double ToolbarOffsetX { get; set; }

    /// <summary>The viewer toolbar's vertical offset, restored in the next session.</summary>
    public double ToolbarOffsetY { get; set; }

    /// <summary>Partner IDs connected to lately, the newest first.</summary>
    public List<string> RecentPartnerIds { get; set; } = new();

    /// <summary>The contact list, deleted contacts included (DeletedUtc set).</summary>
    public List<Contact> Contacts { get; set; } = new();

    /// <summary>The contacts that are not deleted.</summary>
    [JsonIgnore]
    public List<Contact> VisibleContacts => Contacts.FindAll(c => c.DeletedUtc == null);

    /// <summary>
    /// Puts the ID first in RecentPartnerIds, dropping an earlier copy and the oldest beyond the
    /// list's length.
    /// </summary>
    public void RememberPartnerId(string id)
    {
        RecentPartnerIds.Remove(id);
        RecentPartnerIds.Insert(0, id);
        if (RecentPartnerIds.Count > MaxRecentPartnerIds)
        {
            RecentPartnerIds.RemoveRange(MaxRecentPartnerIds, RecentPartnerIds.Count - MaxRecentPartnerIds);
        }
    }

    /// <summary>
    /// Adds the contact with this ID, or updates it (bringing back a deleted one), and marks it
    /// changed. A null group or MAC keeps the stored one.
    /// </summary>
    public void SaveContact(string id, string? name, string? group, string? mac)
    {
        Contact contact = FindOrAddContact(id);
        contact.Name = name;
        contact.Group = group ?? contact.Group;
        contact.MacAddress = mac ?? contact.MacAddress;
        contact.DeletedUtc = null;
        contact.Touch();
    }

    /// <summary>
    /// Sets the MAC address of the contact with this ID, adding the contact if needed, and marks
    /// it changed.
    /// </summary>
    public void SetContactMac(string id, string? mac)
    {
        Contact contact = FindOrAddContact(id);
        contact.MacAddress = mac;
        contact.Touch();
    }

    private Contact FindOrAddContact(string id)
    {
        Contact? contact = Contacts.Find(c => c.Id == id);
        if (contact == null)
        {
            contact = new Contact { Id = id };
            Contacts.Add(contact);
        }
        return contact;
    }
}
