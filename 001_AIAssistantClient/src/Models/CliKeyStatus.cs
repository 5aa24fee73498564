using System;
using System.Globalization;

namespace AIAssistantClient.Models
{
    /// <summary>
    /// CLI key status (active/expired/idle_disabled/revoked), kept as the raw string the server sent.
    /// </summary>
    public readonly record struct CliKeyStatus
    {
        public const string ActiveRaw       = "active";
        public const string ExpiredRaw      = "expired";
        public const string IdleDisabledRaw = "idle_disabled";
        public const string RevokedRaw      = "revoked";

        private readonly string _raw;

        /// <summary>
        /// raw string as the server sent it. Consumers should go through IsActive /
        /// IsIdleDisabled / DisplayText, not compare Raw directly.
        /// </summary>
        public string Raw => _raw;

        private CliKeyStatus(string raw) => _raw = raw;

        /// <summary>
        /// A null raw becomes the empty string, so Raw is never null and DisplayText takes the ""
        /// branch.
        /// </summary>
        public static CliKeyStatus From(string raw) => new CliKeyStatus(raw ?? "");

        public bool IsActive       => Raw == ActiveRaw;
        public bool IsExpired      => Raw == ExpiredRaw;
        public bool IsIdleDisabled => Raw == IdleDisabledRaw;
        public bool IsRevoked      => Raw == RevokedRaw;

        /// <summary>Known meaning; any of '' or an unrecognized string is false.</summary>
        public bool IsKnown => Raw == ActiveRaw || Raw == ExpiredRaw
                                || Raw == IdleDisabledRaw || Raw == RevokedRaw;

        /// <summary>
        /// the local state gate only - active and nothing else.
        /// </summary>
        public bool IsUsable => IsActive;

        /// <summary>
        /// An unrecognized value is deliberately surfaced raw, not mapped to something softer.
        /// </summary>
        public string DisplayText
        {
            get
            {
                switch (Raw)
                {
                    case ActiveRaw:       return "可用";
                    case ExpiredRaw:      return "已到期";
                    case IdleDisabledRaw: return "闲置停用";
                    case RevokedRaw:      return "已撤销";
                    case "":              return "（服务端没给状态）";
                    // Unknown values are shown verbatim, keeping an unexpected server status
                    // visible to the user.
                    default:              return Raw;
                }
            }
        }
    }

    /// <summary>
    /// CLI key timestamp: absent, a parsed instant, or a raw text that could not be parsed.
    /// </summary>
    public readonly record struct CliKeyTime
    {
        public enum Kind { Absent, At, Unparsed }

        private readonly Kind _state;
        private readonly DateTime? _value;
        private readonly string _raw;

        public Kind State => _state;
        public DateTime? Value => _value;
        /// <summary>
        /// Null for At and Absent, so callers must check State before using RawText.
        /// </summary>
        public string RawText => _raw;             // present iff Kind==Unparsed

        private CliKeyTime(Kind state, DateTime? value, string raw)
        {
            _state = state; _value = value; _raw = raw;
        }

        /// <summary>
        /// A default(CliKeyTime) has State Absent but a null raw, matching the Absent field.
        /// </summary>
        public static CliKeyTime At(DateTime v) => new CliKeyTime(Kind.At, v, null);
        public static CliKeyTime Unparsed(string raw) => new CliKeyTime(Kind.Unparsed, null, raw);
        public static readonly CliKeyTime Absent = new CliKeyTime(Kind.Absent, null, null);

        /// <summary>
        /// From admin_keys 'created_at' / 'expires_at' (values may be DateTime or ISO strings, both .ToString()-ed).
        /// Policy:
        ///  - null/empty/whitespace -> Absent
        ///  - string: try the invariant formats in order, then a general invariant parse
        ///  - none fit -> Unparsed(raw) so that no bad value silently appears as missing
        /// </summary>
        public static CliKeyTime Parse(object any)
        {
            if (any == null) return Absent;

            // Non-string values such as DateTime go through ToString, which uses the current
            // culture, so the later invariant parse may not read them back.
            string raw = any as string ?? any.ToString();
            if (String.IsNullOrWhiteSpace(raw)) return Absent;

            DateTime date;
            foreach (string fmt in Formats)
            {
                DateTime parsed;
                // DateTimeStyles.None leaves Kind unspecified for the offset-free formats; the zzz
                // format converts to local time.
                if (DateTime.TryParseExact(raw, fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                    return At(parsed);
            }
            // Fallback for shapes the exact list misses, such as a trailing "Z" or an offset with
            // a fraction.
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return At(date);

            // The original text is kept so a bad value is reported rather than treated as missing.
            return Unparsed(raw);
        }

        // Format order matters: the first exact match wins.
        private static readonly string[] Formats = new string[]
        {
            "yyyy-MM-ddTHH:mm:ss.ffffff",      // Python datetime.isoformat() microsec
            "yyyy-MM-ddTHH:mm:ss.fff",         // millisecond
            "yyyy-MM-ddTHH:mm:ss",             // seconds
            "yyyy-MM-dd HH:mm:ss",             // space-separated
            "yyyy-MM-ddTHH:mm:sszzz",          // offset no-fraction (ISO+offset)
        };

        /// <summary>what to show to user. Unparsed is loudly wrong, never shown as "None".</summary>
        public string DisplayText(string absentText)
        {
            switch (State)
            {
                // Minutes only; seconds, fractions and time zone are dropped, e.g.
                // 2024-05-01T08:30:59.123 shows as "2024-05-01 08:30".
                case Kind.At:      return Value.Value.ToString("yyyy-MM-dd HH:mm");
                // The caller decides the wording for a missing time, since it differs for creation
                // and expiry.
                case Kind.Absent:  return absentText;
                // Any state other than At and Absent lands here, including Unparsed, prefixed so
                // it cannot pass for a real time.
                default:           return "读不懂：" + RawText;
            }
        }
    }
}
