namespace VelneNia.Models
{
    /// <summary>
    /// 保存在 config.json 中的配置
    /// </summary>
    public class AppConfig
    {
        public string? StreamCode { get; set; }
        public string WhipPort { get; set; } = "8888";

        /// <summary>
        /// 本地 WHIP 监听地址，格式 host:port
        /// </summary>
        public string Listen { get; set; } = "127.0.0.1:8888";
    }
}
