/*
 * Checks that GameLocation saves a chosen game folder to a text file and reads it back. When the
 * first file is missing, Load falls back to a legacy file, and it rejects any content that is not
 * a single existing absolute folder path.
 */
namespace lollipop.Tests;

public class GameLocationTests {
    [Fact]
    public void AChosenFolderIsRememberedAndTheLegacyFileIsRead() {
        using Temporary folder = new();
        string game = Directory.CreateDirectory(folder["game"]).FullName;
        Assert.True(GameLocation.Save(folder["data/game-location.txt"], game));
        Assert.Equal(game, GameLocation.Load(folder["data/game-location.txt"], folder["legacy.txt"]));

        File.WriteAllText(folder["legacy.txt"], game);
        Assert.Equal(game, GameLocation.Load(folder["missing.txt"], folder["legacy.txt"]));
    }

    [Fact]
    public void AnythingButOneExistingAbsolutePathIsIgnored() {
        using Temporary folder = new();
        // Save returns false for a folder that does not exist.
        Assert.False(GameLocation.Save(folder["location.txt"], folder["missing"]));
        // A trailing newline, a relative path and a folder that does not exist each make Load
        // return null.
        foreach (string text in new[] { folder.Path + "\n", "relative", folder["missing"] }) {
            File.WriteAllText(folder["location.txt"], text);
            Assert.Null(GameLocation.Load(folder["location.txt"]));
        }
    }
}
