/*
 * Checks three things: a connected manager keeps its list across instances and locks its data
 * folder, ValidateGame rejects bad game paths, and PortableStorage remembers the game folder.
 */
namespace Renrozo.ModManager.Tests;

public class ConnectionTests
{
    [Fact]
    public void ConnectedListSurvivesANewManagerAndTheDataFolderIsLocked()
    {
        using var temp = new TempGame();
        string listId;
        using (var manager = temp.Connect())
        {
            var list = manager.GetCurrentList();
            list.Mods.Add(new ModPackage { Id = "a", Name = "a" });
            manager.Save();
            listId = list.Id;
            // While the first manager is still open, a second Connect on the same program folder
            // is expected to fail with an IOException.
            Assert.ThrowsAny<IOException>(() => temp.Connect());
        }
        using var again = temp.Connect();
        Assert.Equal(listId, again.GetCurrentList().Id);
        Assert.Equal("a", Assert.Single(again.State.CurrentList!.Mods).Id);
        Assert.Equal(Path.Combine(temp.Program, "ModManagerData"), again.DataDirectory);
    }

    [Fact]
    public void ValidateGameRefusesABlankPathAndAFolderWithoutTheGame()
    {
        using var temp = new TempGame();
        Assert.Throws<ArgumentException>(() => ProfileManager.ValidateGame(" "));
        // The program folder exists but does not hold the game, so this is expected to be a
        // FileNotFoundException rather than an ArgumentException.
        Assert.Throws<FileNotFoundException>(() => ProfileManager.ValidateGame(temp.Program));
        ProfileManager.ValidateGame(temp.Game);
    }

    [Fact]
    public void RememberedGameFolderComesBackFromANewStorage()
    {
        using var temp = new TempGame();
        Assert.Null(new PortableStorage(temp.Program).LastGameDirectory());
        new PortableStorage(temp.Program).RememberGameDirectory(temp.Game);
        Assert.Equal(temp.Game, new PortableStorage(temp.Program).LastGameDirectory());
    }
}
