/*
 * Each case runs the host on the example house with scripted dialog answers and commands, then
 * checks the printed outcomes and the PHPP file itself. Every PHPP is a fresh copy in its own
 * folder, so a backup from one case can't be seen by another.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValneZa.Tests
{
    /// <summary>Undo Last Push: the PHPP back from the .bak that the push made, and the cases where there is nothing to restore.</summary>
    [Collection("Host")]
    public class UndoLastPushTests
    {
        [Fact]
        public void UndoAfterAPushRestoresThePhppAsItWasBeforeThePush()
        {
            string phpp = TestFiles.CopyPhpp("10.4");
            byte[] before = File.ReadAllBytes(phpp);
            // Changing only the third answer to No gives Cancelled in the next test, so that
            // answer is the reply to the restore prompt.
            string output = TestFiles.Run(TestFiles.House(phpp), "--answer", "Yes", "--answer", "Close", "--answer", "Yes", "Btn_PushToPHPP", "Btn_UndoLastPush").Output;
            Assert.Contains("Btn_PushToPHPP: Succeeded", output);
            Assert.Contains("Restore last PHPP file backup?", output);
            Assert.Contains("Btn_UndoLastPush: Succeeded", output);
            Assert.Equal(before, File.ReadAllBytes(phpp));
            // The push writes "Floor 000030" into this cell, so an empty cell shows that the
            // push's write was undone.
            Assert.Equal("", TestFiles.Cell(phpp, "Areas", "C41"));
        }

        [Fact]
        public void UndoAnsweredNoOrWithoutFileOrBackupLeavesThePhppAlone()
        {
            string phpp = TestFiles.CopyPhpp("10.4");
            string output = TestFiles.Run(TestFiles.House(phpp), "--answer", "Yes", "--answer", "Close", "--answer", "No", "Btn_PushToPHPP", "Btn_UndoLastPush").Output;
            Assert.Contains("Btn_UndoLastPush: Cancelled", output);
            Assert.Equal("Floor 000030", TestFiles.Cell(phpp, "Areas", "C41"));

            string fresh = TestFiles.CopyPhpp("10.4");
            byte[] before = File.ReadAllBytes(fresh);
            // This copy was never pushed, so there is no backup to restore.
            output = TestFiles.Run(TestFiles.House(fresh), "Btn_UndoLastPush").Output;
            Assert.Contains("No backup exists for the PHPP file.", output);
            Assert.Contains("Btn_UndoLastPush: Failed", output);
            Assert.Equal(before, File.ReadAllBytes(fresh));

            // Same model, but without a PHPP Filename the undo fails before any backup is looked
            // for.
            var noFile = TestFiles.House(fresh);
            ((JObject)TestFiles.Element(noFile, "Project Information")["parameters"]).Remove("PHPP Filename");
            output = TestFiles.Run(noFile, "Btn_UndoLastPush").Output;
            Assert.Contains("No PHPP file has been set for this model.", output);
            Assert.Contains("Btn_UndoLastPush: Failed", output);
        }
    }
}
