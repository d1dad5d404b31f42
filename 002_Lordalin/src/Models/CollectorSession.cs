/*
 * Records one collector session: its id, AES key and IV (empty arrays until set), creation time,
 * an optional import time and what the server reported.
 */
using System;

namespace Lordalin.Models
{
    public class CollectorSession
    {
        public string SessionId { get; set; } = "";
        public byte[] AesKey { get; set; } = Array.Empty<byte>();
        public byte[] AesIv { get; set; } = Array.Empty<byte>();
        public DateTime CreatedAt { get; set; }
        public DateTime? ImportedAt { get; set; }
        public string? Hostname { get; set; }
        public string? Roles { get; set; }
        public string? OsVersion { get; set; }
        public string? CollectorLog { get; set; }
    }
}
