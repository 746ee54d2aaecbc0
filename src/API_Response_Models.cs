/*
 * Plain data classes that hold deserialized API replies: an announcement list wrapper with its
 * items, and an update check result.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bill_Book_Auto_Calculate
{
    // --- API Response Models ---
    public class AnnouncementResponse
    {
        public bool success { get; set; }
        /// <summary>
        /// Unlike the string fields, this has no initializer, so it stays null when the reply omits
        /// it.
        /// </summary>
        public List<AnnouncementData> data { get; set; }
        public int count { get; set; }
    }

    public class AnnouncementData
    {
        public int id { get; set; }
        public string title { get; set; } = string.Empty;
        public string message { get; set; } = string.Empty;
        /// <summary>
        /// The only nullable string here; the others fall back to empty or a default.
        /// </summary>
        public string? link { get; set; }
        /// <summary>
        /// These style defaults stay in place whenever the reply leaves them out.
        /// </summary>
        public string icon { get; set; } = "📢";
        public string backgroundColor { get; set; } = "#EFF6FF";
        public string borderColor { get; set; } = "#3B82F6";
        public string textColor { get; set; } = "#1E40AF";
        public string createdAt { get; set; } = string.Empty;
    }

    public class UpdateResponse
    {
        public bool success { get; set; }
        public string version { get; set; } = "";
        public int version_code { get; set; }
        public string info { get; set; } = "";
        public string download_url { get; set; } = ""; 
        public bool is_active { get; set; }
    }
}
