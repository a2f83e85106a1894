/*
 * Keeps the app's settings in a JSON file, by default config.json under the per-user application
 * data folder, and turns the saved stream code into a StreamInfo. Callers construct it with a
 * path, call Load once to replace the defaults, and then read Config. SetStreamCode writes the
 * file straight away, so the new code survives a restart. DecodeStreamCode hands the decoding to
 * StreamCodeDecoder and returns null when the code is missing or cannot be decoded.
 */
using System;
using System.IO;
using System.Text.Json;
using VelneNia.Models;

namespace VelneNia.Services
{
    public class ConfigManager
    {
        /// <summary>
        /// 应用数据目录：%AppData%\VelneNia
        /// </summary>
        public static readonly string AppDataFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelneNia");

        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        private readonly string _path;

        public AppConfig Config { get; private set; } = new();

        public bool HasStreamCode => !string.IsNullOrEmpty(Config.StreamCode);

        public ConfigManager(string? path)
        {
            // A null path means the default file under AppDataFolder; the tests pass temporary
            // paths instead.
            _path = path ?? Path.Combine(AppDataFolder, "config.json");
        }

        public void Load()
        {
            // With no file, Config keeps the defaults it was built with, so a first run needs no
            // file.
            if (!File.Exists(_path))
            {
                Logger.Info($"配置文件不存在，使用默认配置: {_path}", "Load");
                return;
            }

            // A file holding the JSON literal null gives back a fresh default config. Malformed
            // JSON throws out of Load.
            Config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(_path)) ?? new AppConfig();
        }

        public void Save()
        {
            // GetFullPath makes sure a bare file name still has a parent directory, so
            // CreateDirectory gets a non-null argument.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(Config, JsonOptions));
            Logger.Info("配置已保存", "Save");
        }

        public void SetStreamCode(string code)
        {
            Config.StreamCode = code;
            Save();
        }

        public StreamInfo? DecodeStreamCode()
        {
            if (!HasStreamCode) return null;
            // The null-forgiving operator is justified by the HasStreamCode check on the line
            // above.
            return StreamCodeDecoder.TryDecode(Config.StreamCode!, out var info) ? info : null;
        }
    }
}
