/*
 * Checks LocalIO's two folder copies. First the whole tree is copied into a new folder. Then an
 * incremental copy writes only the files that differ from that full copy. The test builds a source
 * with a nested folder and copies it. It then edits one file and adds another, and checks that the
 * increment holds just those two.
 */
using System.IO;
using VALRELIO.Services.AccessGate.Common.Tools;
using Xunit;

namespace VALRELIO.Services.AccessGate.Common.Tests
{
    public class LocalIOTests
    {
        [Fact]
        public void CopyDirCopiesTheTreeAndBackUpDirOnlyNewOrChangedFiles()
        {
            var source = TestEnvironment.NewFolder("source");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "same.txt"), "same");
            File.WriteAllText(Path.Combine(source, "sub", "changed.txt"), "old");
            var full = TestEnvironment.NewFolder("full");

            LocalIO.CopyDir(source, full);

            Assert.Equal("old", File.ReadAllText(Path.Combine(full, "sub", "changed.txt")));
            Assert.Equal("same", File.ReadAllText(Path.Combine(full, "same.txt")));

            // One nested file changes and one top-level file is added after the full copy, so
            // same.txt is the only file the increment must leave out.
            File.WriteAllText(Path.Combine(source, "sub", "changed.txt"), "newer");
            File.WriteAllText(Path.Combine(source, "new.txt"), "new");
            // The test does not create the "backup" subfolder itself; the asserts expect BackUpDir
            // to write the files there.
            var increment = Path.Combine(TestEnvironment.NewFolder("increment"), "backup");

            // The third argument is the earlier full copy that each source file is compared
            // against.
            LocalIO.BackUpDir(source, increment, full);

            Assert.Equal("newer", File.ReadAllText(Path.Combine(increment, "sub", "changed.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(increment, "new.txt")));
            Assert.False(File.Exists(Path.Combine(increment, "same.txt")));
        }
    }
}
