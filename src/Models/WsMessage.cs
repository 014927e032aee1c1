/*
 * Defines one flat JSON message shape for Newtonsoft.Json, in which a single set of optional
 * properties serves every message kind. Type is always written; every other property carries
 * NullValueHandling.Ignore, so a sender fills only what it needs and the rest is left out of the
 * JSON. Value-type properties are nullable, so a key missing from incoming JSON reads back as null
 * rather than 0 or false, and code can tell an absent field from a zero or false one. The class
 * holds no logic or validation, and JSON key names come from the attributes, not from the C#
 * names.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BranoMex.Models;

public class WsMessage
{
    /// <summary>
    /// This property has no NullValueHandling setting and starts as an empty string, so it is
    /// written on every message, as "type": "" if nobody set it.
    /// </summary>
    [JsonProperty("type")]
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// Every property from here on is skipped when null. Setting one back to null removes its key
    /// from the next serialized message, and reading JSON without the key leaves the property null.
    /// </summary>
    [JsonProperty("clientId", NullValueHandling = NullValueHandling.Ignore)]
    public string? ClientId { get; set; }

    [JsonProperty("deviceHash", NullValueHandling = NullValueHandling.Ignore)]
    public string? DeviceHash { get; set; }

    /// <summary>
    /// Because this is an int?, a message without the key reads as null, which stays distinct from
    /// an explicit 0.
    /// </summary>
    [JsonProperty("protocolVersion", NullValueHandling = NullValueHandling.Ignore)]
    public int? ProtocolVersion { get; set; }

    [JsonProperty("targetId", NullValueHandling = NullValueHandling.Ignore)]
    public string? TargetId { get; set; }

    [JsonProperty("fromId", NullValueHandling = NullValueHandling.Ignore)]
    public string? FromId { get; set; }

    [JsonProperty("password", NullValueHandling = NullValueHandling.Ignore)]
    public string? Password { get; set; }

    [JsonProperty("username", NullValueHandling = NullValueHandling.Ignore)]
    public string? Username { get; set; }

    [JsonProperty("hostName", NullValueHandling = NullValueHandling.Ignore)]
    public string? HostName { get; set; }

    /// <summary>
    /// Flags are bool?, which gives three states: null (key omitted), true and false. An explicit
    /// false is still written, since only null is ignored, so a missing flag and a false flag
    /// arrive differently.
    /// </summary>
    [JsonProperty("supportsDelta", NullValueHandling = NullValueHandling.Ignore)]
    public bool? SupportsDelta { get; set; }

    /// <summary>
    /// For lists only null is ignored. An empty list is still written as [] and reads back as an
    /// empty list, not null.
    /// </summary>
    [JsonProperty("endpoints", NullValueHandling = NullValueHandling.Ignore)]
    public List<string>? Endpoints { get; set; }

    [JsonProperty("udpCandidates", NullValueHandling = NullValueHandling.Ignore)]
    public List<string>? UdpCandidates { get; set; }

    [JsonProperty("directToken", NullValueHandling = NullValueHandling.Ignore)]
    public string? DirectToken { get; set; }

    [JsonProperty("pubKey", NullValueHandling = NullValueHandling.Ignore)]
    public string? PubKey { get; set; }

    [JsonProperty("supportsDirect", NullValueHandling = NullValueHandling.Ignore)]
    public bool? SupportsDirect { get; set; }

    [JsonProperty("supportsPake", NullValueHandling = NullValueHandling.Ignore)]
    public bool? SupportsPake { get; set; }

    [JsonProperty("pakePayload", NullValueHandling = NullValueHandling.Ignore)]
    public string? PakePayload { get; set; }

    [JsonProperty("pakeKind", NullValueHandling = NullValueHandling.Ignore)]
    public string? PakeKind { get; set; }

    [JsonProperty("pakeSalt", NullValueHandling = NullValueHandling.Ignore)]
    public string? PakeSalt { get; set; }

    [JsonProperty("supportsE2E", NullValueHandling = NullValueHandling.Ignore)]
    public bool? SupportsE2E { get; set; }

    [JsonProperty("e2e", NullValueHandling = NullValueHandling.Ignore)]
    public bool? E2E { get; set; }

    [JsonProperty("sealed", NullValueHandling = NullValueHandling.Ignore)]
    public string? Sealed { get; set; }

    [JsonProperty("sha256", NullValueHandling = NullValueHandling.Ignore)]
    public string? Sha256 { get; set; }

    [JsonProperty("supportsH264", NullValueHandling = NullValueHandling.Ignore)]
    public bool? SupportsH264 { get; set; }

    [JsonProperty("supportsOpus", NullValueHandling = NullValueHandling.Ignore)]
    public bool? SupportsOpus { get; set; }

    [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
    public string? Message { get; set; }

    [JsonProperty("reason", NullValueHandling = NullValueHandling.Ignore)]
    public string? Reason { get; set; }

    [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
    public string? Code { get; set; }

    [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
    public string? Data { get; set; }

    /// <summary>
    /// Width and Height hold whole numbers only, while X and Y below are doubles. This class
    /// enforces no unit, range or relation between them.
    /// </summary>
    [JsonProperty("width", NullValueHandling = NullValueHandling.Ignore)]
    public int? Width { get; set; }

    [JsonProperty("height", NullValueHandling = NullValueHandling.Ignore)]
    public int? Height { get; set; }

    [JsonProperty("x", NullValueHandling = NullValueHandling.Ignore)]
    public double? X { get; set; }

    [JsonProperty("y", NullValueHandling = NullValueHandling.Ignore)]
    public double? Y { get; set; }

    [JsonProperty("button", NullValueHandling = NullValueHandling.Ignore)]
    public string? Button { get; set; }

    /// <summary>
    /// This is a signed int, so negative values pass through unchanged; nothing here clamps or
    /// interprets the sign.
    /// </summary>
    [JsonProperty("wheelDelta", NullValueHandling = NullValueHandling.Ignore)]
    public int? WheelDelta { get; set; }

    [JsonProperty("horizontal", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Horizontal { get; set; }

    [JsonProperty("key", NullValueHandling = NullValueHandling.Ignore)]
    public string? Key { get; set; }

    [JsonProperty("keyDown", NullValueHandling = NullValueHandling.Ignore)]
    public bool? KeyDown { get; set; }

    /// <summary>
    /// Quality and MaxQuality are independent int? values; nothing in this type keeps Quality
    /// within MaxQuality or any other range.
    /// </summary>
    [JsonProperty("quality", NullValueHandling = NullValueHandling.Ignore)]
    public int? Quality { get; set; }

    [JsonProperty("restartDelaySeconds", NullValueHandling = NullValueHandling.Ignore)]
    public int? RestartDelaySeconds { get; set; }

    /// <summary>
    /// There is no range check here, so any double, including a negative value or one above 1,
    /// serializes as given.
    /// </summary>
    [JsonProperty("lossRate", NullValueHandling = NullValueHandling.Ignore)]
    public double? LossRate { get; set; }

    // File transfer
    [JsonProperty("fileName", NullValueHandling = NullValueHandling.Ignore)]
    public string? FileName { get; set; }

    /// <summary>
    /// This is a long rather than an int, so sizes above int.MaxValue (2,147,483,647, about 2 GiB)
    /// fit without overflow.
    /// </summary>
    [JsonProperty("fileSize", NullValueHandling = NullValueHandling.Ignore)]
    public long? FileSize { get; set; }

    [JsonProperty("transferId", NullValueHandling = NullValueHandling.Ignore)]
    public string? TransferId { get; set; }

    /// <summary>
    /// ChunkIndex and TotalChunks are separate values, and nothing in this type ties one to the
    /// other. A ChunkIndex at or past TotalChunks still round-trips unchanged.
    /// </summary>
    [JsonProperty("chunkIndex", NullValueHandling = NullValueHandling.Ignore)]
    public int? ChunkIndex { get; set; }

    [JsonProperty("totalChunks", NullValueHandling = NullValueHandling.Ignore)]
    public int? TotalChunks { get; set; }

    [JsonProperty("clipboard", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Clipboard { get; set; }

    // Admin overview
    [JsonProperty("onlineClients", NullValueHandling = NullValueHandling.Ignore)]
    public int? OnlineClients { get; set; }

    [JsonProperty("activeSessions", NullValueHandling = NullValueHandling.Ignore)]
    public int? ActiveSessions { get; set; }

    /// <summary>
    /// As a double, this keeps fractional values such as 0.75 through serialization, whereas
    /// MemUsedPct below is an int? and carries whole numbers only.
    /// </summary>
    [JsonProperty("cpuLoad1", NullValueHandling = NullValueHandling.Ignore)]
    public double? CpuLoad1 { get; set; }

    [JsonProperty("memUsedPct", NullValueHandling = NullValueHandling.Ignore)]
    public int? MemUsedPct { get; set; }

    [JsonProperty("tier", NullValueHandling = NullValueHandling.Ignore)]
    public string? Tier { get; set; }

    /// <summary>
    /// All the limit and permission properties that follow are nullable. A null only means the key
    /// was absent; this class gives it no meaning such as zero or unlimited.
    /// </summary>
    [JsonProperty("sessionLimitMinutes", NullValueHandling = NullValueHandling.Ignore)]
    public int? SessionLimitMinutes { get; set; }

    [JsonProperty("maxQuality", NullValueHandling = NullValueHandling.Ignore)]
    public int? MaxQuality { get; set; }

    [JsonProperty("allowUnattended", NullValueHandling = NullValueHandling.Ignore)]
    public bool? AllowUnattended { get; set; }

    [JsonProperty("allowFileTransfer", NullValueHandling = NullValueHandling.Ignore)]
    public bool? AllowFileTransfer { get; set; }

    [JsonProperty("audioSampleRateHz", NullValueHandling = NullValueHandling.Ignore)]
    public int? AudioSampleRateHz { get; set; }

    [JsonProperty("maxConcurrentSessions", NullValueHandling = NullValueHandling.Ignore)]
    public int? MaxConcurrentSessions { get; set; }

    [JsonProperty("maxDistinctDevices", NullValueHandling = NullValueHandling.Ignore)]
    public int? MaxDistinctDevices { get; set; }

    [JsonProperty("deviceWindowDays", NullValueHandling = NullValueHandling.Ignore)]
    public int? DeviceWindowDays { get; set; }

    [JsonProperty("devicesUsed", NullValueHandling = NullValueHandling.Ignore)]
    public int? DevicesUsed { get; set; }

    [JsonProperty("allowRecording", NullValueHandling = NullValueHandling.Ignore)]
    public bool? AllowRecording { get; set; }

    [JsonProperty("deviceName", NullValueHandling = NullValueHandling.Ignore)]
    public string? DeviceName { get; set; }

    // App version.
    [JsonProperty("appVersion", NullValueHandling = NullValueHandling.Ignore)]
    public string? AppVersion { get; set; }

    // Magic-link sign-in.
    [JsonProperty("linkCode", NullValueHandling = NullValueHandling.Ignore)]
    public string? LinkCode { get; set; }

    [JsonProperty("linkUrl", NullValueHandling = NullValueHandling.Ignore)]
    public string? LinkUrl { get; set; }

    [JsonProperty("expiresInSeconds", NullValueHandling = NullValueHandling.Ignore)]
    public int? ExpiresInSeconds { get; set; }

    // Device auth token.
    [JsonProperty("deviceToken", NullValueHandling = NullValueHandling.Ignore)]
    public string? DeviceToken { get; set; }

    // Linked account details.
    [JsonProperty("accountEmail", NullValueHandling = NullValueHandling.Ignore)]
    public string? AccountEmail { get; set; }

    [JsonProperty("displayName", NullValueHandling = NullValueHandling.Ignore)]
    public string? DisplayName { get; set; }

    [JsonProperty("isAdmin", NullValueHandling = NullValueHandling.Ignore)]
    public bool? IsAdmin { get; set; }

    /// <summary>
    /// This is held as a long, so it can carry values wider than 32 bits; the class attaches no
    /// unit to it.
    /// </summary>
    [JsonProperty("subscriptionValidUntil", NullValueHandling = NullValueHandling.Ignore)]
    public long? SubscriptionValidUntil { get; set; }

    // Address book.
    [JsonProperty("contacts", NullValueHandling = NullValueHandling.Ignore)]
    public List<Contact>? Contacts { get; set; }

    // Clipboard exchange and live call chat.
    [JsonProperty("clipboardText", NullValueHandling = NullValueHandling.Ignore)]
    public string? ClipboardText { get; set; }

    [JsonProperty("chatText", NullValueHandling = NullValueHandling.Ignore)]
    public string? ChatText { get; set; }

    // On-screen drawing.
    [JsonProperty("drawPoints", NullValueHandling = NullValueHandling.Ignore)]
    public List<double>? DrawPoints { get; set; }

    /// <summary>
    /// The colour is carried as free text, and no format is checked here.
    /// </summary>
    [JsonProperty("drawColor", NullValueHandling = NullValueHandling.Ignore)]
    public string? DrawColor { get; set; }

    [JsonProperty("strokeId", NullValueHandling = NullValueHandling.Ignore)]
    public int? StrokeId { get; set; }

    /// <summary>
    /// As with the other flags, null omits the key, so a sender that means false must set false
    /// explicitly.
    /// </summary>
    [JsonProperty("blocked", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Blocked { get; set; }
}
