namespace PRILERO.Core.Templates
{
    /// <summary>Total-bytes-over-keys capacities the host enforces while parsing a raw read-back envelope
    /// — declared once in the same slice as the envelope itself; the host parser
    /// consumes exactly these constants and never restates a number.</summary>
    public static class TemplateLimits
    {
        /// <summary>Maximum template envelopes per list.</summary>
        public const int PerList = 64;

        /// <summary>Maximum parsed bytes of one template value, the name and attribution included.
        /// Bounds parser work; the stored-record size is a protocol-value decision answered
        /// separately.</summary>
        public const int TemplateBytes = 32 * 1024;

        /// <summary>Maximum parsed bytes of a server list.</summary>
        public const int ServerListBytes = 256 * 1024;

        /// <summary>Maximum parsed bytes of a personal list.</summary>
        public const int PersonalListBytes = 512 * 1024;

        /// <summary>Template name length cap in characters.</summary>
        public const int NameLength = 64;

        /// <summary>Attribution length cap in characters; the owner is asked for the
        /// distinct visit cap at the very end of the slice.</summary>
        public const int ByLength = 64;

        /// <summary>Parsed-byte capacity of one list of the given scope.</summary>
        public static int ListBytes(TemplateListKind kind)
        {
            // Any kind other than Server gets the personal cap of 524288 bytes. The server cap of
            // 262144 bytes holds eight full 32768-byte templates, so the byte cap binds well
            // before PerList.
            return kind == TemplateListKind.Server ? ServerListBytes : PersonalListBytes;
        }
    }
}
