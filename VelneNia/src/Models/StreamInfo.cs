/*
 * Values read from a decoded stream code: server host and port, an ID and a token.
 */
namespace VelneNia.Models
{
    /// <summary>
    /// 推流码解码后的内容
    /// </summary>
    public class StreamInfo
    {
        public string? Host { get; set; }
        public int Port { get; set; }
        public string? ID { get; set; }
        public string? Token { get; set; }
    }
}
