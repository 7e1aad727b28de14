// Stand-in for RecompOne's game configuration and user folder: settings saved as JSON in the working
// folder, and a per-application data folder.
using System.Text.Json;

namespace RecompOne.Runtime.Config
{
    public sealed class GameConfig
    {
        public string CdPath { get; set; } = "";
        public string BiosPath { get; set; } = "";
        public string SavePath { get; set; } = "";
        public string CardAPath { get; set; } = "carda.sav";
        public string CardBPath { get; set; } = "cardb.sav";
    }

    public static class ConfigManager
    {
        private const string File = "game.json";
        public static GameConfig Game { get; private set; } = new();

        public static void Load() =>
            Game = System.IO.File.Exists(File) ? JsonSerializer.Deserialize<GameConfig>(System.IO.File.ReadAllText(File)) ?? new() : new();

        public static void SaveGame() =>
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Game, new JsonSerializerOptions { WriteIndented = true }));
    }
}

namespace RecompOne.Runtime.Storage
{
    public static class UserData
    {
        public static string AppId { get; set; } = "RecompOne";

        /// <summary>$XDG_DATA_HOME/AppId, else ~/.local/share/AppId; created on use.</summary>
        public static string Dir
        {
            get
            {
                var root = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                if (string.IsNullOrEmpty(root))
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
                return Directory.CreateDirectory(Path.Combine(root, AppId)).FullName;
            }
        }
    }
}
