/*
 * Carries the verdict on one upload from the server to the caller: accepted with its content, or
 * refused with an error code and detail text.
 */
using NoQuarter.Net;
using NoQuarter.Scripting;

namespace NoQuarter.Server
{
    /// <summary>The verdict on one upload, for the caller to show its client.</summary>
    public readonly struct UploadOutcome
    {
        public readonly bool Accepted;
        public readonly ErrorCode Code;
        public readonly string Detail;
        public readonly GameTypeContent Content;

        /// <summary>
        /// A null detail is stored as an empty string, so Detail is never null.
        /// </summary>
        private UploadOutcome(bool accepted, ErrorCode code, string detail, GameTypeContent content)
        {
            Accepted = accepted;
            Code = code;
            Detail = detail ?? "";
            Content = content;
        }

        /// <summary>
        /// Acceptance always carries ErrorCode.Ok.
        /// </summary>
        public static UploadOutcome Ok(GameTypeContent content) => new(true, ErrorCode.Ok, null, content);
        /// <summary>
        /// Refusal carries no content.
        /// </summary>
        public static UploadOutcome Failed(ErrorCode code, string detail) => new(false, code, detail, null);
    }
}
