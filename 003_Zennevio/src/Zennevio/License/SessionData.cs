/*
 * Holds the signed-in session state that TokenStore serializes to JSON and seals. String
 * properties start from StringTable texts, Role from a different text than the others, and both
 * timestamps start null.
 */
using System;
using Localization;

namespace Zennevio.License
{
    public sealed class SessionData
    {
        public string? ServerAuthority { get; set; } = StringTable.GetText4();
        public string? Username { get; set; } = StringTable.GetText4();
        public string? AccessToken { get; set; } = StringTable.GetText4();
        public string? RefreshToken { get; set; } = StringTable.GetText4();
        public string? SessionId { get; set; } = StringTable.GetText4();
        public string? ClientUid { get; set; } = StringTable.GetText4();
        public string? Role { get; set; } = StringTable.GetText5();
        public string? MembershipPlan { get; set; } = StringTable.GetText4();
        public DateTime? MembershipExpiresAt { get; set; }
        public DateTime? LastVerifiedUtc { get; set; }
    }
}
