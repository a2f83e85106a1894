/*
 * Turns a Base64 stream code into a StreamInfo by decoding it to UTF-8 JSON and deserialising that
 * JSON.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using VelneNia.Models;

namespace VelneNia.Services
{
    public static class StreamCodeDecoder
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// 推流码是 Base64（也接受 URL 安全字符和省略的填充）编码的 UTF-8 JSON：{"host","port","id","token"}
        /// </summary>
        public static bool TryDecode(string code, [NotNullWhen(true)] out StreamInfo? info)
        {
            info = null;
            try
            {
                // Trimming drops pasted whitespace. Mapping '-' and '_' to '+' and '/' turns the
                // URL-safe alphabet into the standard one.
                var base64 = code.Trim().Replace('-', '+').Replace('_', '/');
                // The string is padded to a multiple of four. For example, length 10 gives (4 - 2)
                // % 4 = 2 '=' characters, and length 12 gives 0.
                base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
                info = JsonSerializer.Deserialize<StreamInfo>(json, JsonOptions);
                return info != null;
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException)
            {
                // Only bad Base64 and bad JSON count as failure here; any other exception still
                // propagates.
                return false;
            }
        }
    }
}
