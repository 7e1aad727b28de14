/*
 * Tests StartupSetup.SaveLocation. Choosing a save folder puts card A's content into that folder
 * as NC.srm and keeps a card file already there. It also writes launcher-setup.json and stores the
 * new paths so that a reload of the configuration returns them.
 */
using NightmareCreaturesLauncher;
using RecompOne.Runtime.Config;
using Xunit;

namespace NightmareCreatures.Tests;

public class SetupTests
{
    [Fact]
    public void SaveLocationMovesCardsIntoTheChosenFolder()
    {
        using var folder = new TestFolder();
        var game = ConfigManager.Game;
        game.CdPath = folder["NC.cue"];
        game.CardAPath = folder["old-a.sav"];
        File.WriteAllText(game.CardAPath, "card A");
        game.CardBPath = folder["old-b.sav"];
        File.WriteAllText(game.CardBPath, "card B");
        var saves = Directory.CreateDirectory(folder["saves"]).FullName;
        // A card B file already in the chosen folder must survive the move.
        File.WriteAllText(Path.Combine(saves, "NC.srm2"), "kept");

        StartupSetup.SaveLocation(saves);

        Assert.Equal("card A", File.ReadAllText(Path.Combine(saves, "NC.srm")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(saves, "NC.srm2")));
        Assert.True(File.Exists(folder["launcher-setup.json"]));
        // Reloading shows that the paths were saved, not only set in memory.
        ConfigManager.Load();
        Assert.Equal(saves, ConfigManager.Game.SavePath);
        Assert.Equal(Path.Combine(saves, "NC.srm"), ConfigManager.Game.CardAPath);
        Assert.Equal(Path.Combine(saves, "NC.srm2"), ConfigManager.Game.CardBPath);

        // A blank folder name is refused with an IOException.
        var refused = Assert.Throws<IOException>(() => StartupSetup.SaveLocation("  "));
        Assert.Equal("Choose a folder or use the default location.", refused.Message);
    }
}
