/*
 * Plain data shapes for the admin tooling: character rows and details, request bodies for edits,
 * item grants, nation changes, password changes, bans, flags and messages, plus action responses,
 * audit log entries, queued commands and config entries. None of the types has behaviour. Every
 * string property starts as an empty string, so a new object holds no null text, except the Name
 * members on AdminEditRequest and AdminCommandDto. AdminCommandDto puts the edit, give and message
 * fields into one shape, beside a Kind string that its four constants can fill.
 */
using System;
using System.Collections.Generic;

namespace Valberex.Shared
{
    public sealed class AdminCharacterRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public int Level { get; set; }
        public CharacterClass Class { get; set; }
        /// <summary>
        /// Nullable, so a missing nation is kept apart from the enum's own None value.
        /// </summary>
        public Nation? Nation { get; set; }
        public Guid AccountId { get; set; }
        public string Username { get; set; } = "";
        public bool Online { get; set; }
        public bool IsGm { get; set; }
        public bool IsAdmin { get; set; }
        /// <summary>
        /// Null carries no ban end time.
        /// </summary>
        public DateTimeOffset? BannedUntil { get; set; }
        public string BanReason { get; set; } = "";
    }

    public sealed class AdminCharacterDetail
    {
        /// <summary>
        /// Starts as a new empty row, so Row is not null on a freshly built detail.
        /// </summary>
        public AdminCharacterRow Row { get; set; } = new AdminCharacterRow();
        public long Gold { get; set; }
        public long Exp { get; set; }
        public int ZoneId { get; set; }
        public string ClanName { get; set; } = "";
        public List<ItemSlotDto> Items { get; set; } = new List<ItemSlotDto>();
        /// <summary>
        /// Rows for the characters on the same account, kept separate from the one row being
        /// detailed.
        /// </summary>
        public List<AdminCharacterRow> AccountCharacters { get; set; } = new List<AdminCharacterRow>();
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset? LastSavedAt { get; set; }
        public DateTimeOffset? LastLoginAt { get; set; }
    }

    public sealed class AdminEditRequest
    {
        /// <summary>
        /// Unlike the other request types, no member here has a default, so all four start null.
        /// </summary>
        public string Name { get; set; }
        public int? Level { get; set; }
        public long? Gold { get; set; }
        public bool? IsGm { get; set; }
    }

    public sealed class AdminGiveRequest
    {
        public int ItemId { get; set; }
        /// <summary>
        /// Count starts at 1, so an object built without setting it asks for one item; Plus starts
        /// at 0.
        /// </summary>
        public int Count { get; set; } = 1;
        public int Plus { get; set; }
    }

    public sealed class AdminNationRequest
    {
        public Nation Nation { get; set; }
    }

    public sealed class AdminPasswordRequest
    {
        public string Current { get; set; } = "";
        public string New { get; set; } = "";
    }

    public sealed class AdminBanRequest
    {
        public int Minutes { get; set; }
        public string Reason { get; set; } = "";
    }

    public sealed class AdminFlagRequest
    {
        public bool Value { get; set; }
    }

    public sealed class AdminMessageRequest
    {
        public string Text { get; set; } = "";
    }

    public sealed class AdminActionResponse
    {
        public bool Live { get; set; }
        public string Note { get; set; } = "";
    }

    public sealed class AdminLogEntry
    {
        public DateTimeOffset At { get; set; }
        public string Admin { get; set; } = "";
        public string Action { get; set; } = "";
        public string Target { get; set; } = "";
        public string Detail { get; set; } = "";
    }

    public sealed class AdminCommandDto
    {
        /// <summary>
        /// Constant values for Kind, one for each kind of payload this shape can carry.
        /// </summary>
        public const string Edit = "edit";
        public const string Give = "give";
        public const string Kick = "kick";
        public const string Say = "say";

        public long Id { get; set; }
        public long CharacterId { get; set; }
        public string Kind { get; set; } = "";
        /// <summary>
        /// Name, Level, Gold and IsGm mirror AdminEditRequest; ItemId, Count and Plus mirror
        /// AdminGiveRequest; Text mirrors AdminMessageRequest. Unlike AdminGiveRequest, Count here
        /// defaults to 0.
        /// </summary>
        public string Name { get; set; }
        public int? Level { get; set; }
        public long? Gold { get; set; }
        public bool? IsGm { get; set; }
        public int ItemId { get; set; }
        public int Count { get; set; }
        public int Plus { get; set; }
        public string Text { get; set; } = "";
    }

    public sealed class AdminCommandDone
    {
        public bool Applied { get; set; }
    }

    public sealed class GameConfigEntry
    {
        /// <summary>
        /// Both key and value are plain strings, so any typed meaning is left to whoever reads the
        /// entry.
        /// </summary>
        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
        public DateTimeOffset UpdatedAt { get; set; }
    }
}
