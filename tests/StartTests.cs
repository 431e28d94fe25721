/*
 * Deletes the patch file and checks that a new patcher reports it missing with both buttons off,
 * then that an empty file enables picking but still not applying.
 */
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void PickWaitsForPatchFile()
    {
        // A throwaway patcher supplies the path where patchers look for the patch file.
        string path = Ui.Get<string>(Ui.NewPatcher(), "patchPath");
        File.Delete(path);
        var p = Ui.NewPatcher();
        Assert.Contains(Path.GetFileName(path) + " غير موجود", Ui.Text(p, "status"));
        Assert.False(Ui.On(p, "pick"));
        Assert.False(Ui.On(p, "go"));

        // The constructor only checks that the file exists.
        File.WriteAllText(path, "");
        p = Ui.NewPatcher();
        Assert.True(Ui.On(p, "pick"));
        Assert.False(Ui.On(p, "go"));
    }
}
