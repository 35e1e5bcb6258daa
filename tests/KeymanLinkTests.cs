/*
 * Tests the Keyman link against a temporary folder that is new for each test. Each test writes
 * files under that folder and points KEYMANLINK_STUB_ROOT at it, then checks what a new Link
 * reports. Run writes the keyboard list and a window file holding this process id. Install writes
 * a root path for one Keyman version. Active reads back the keyboard id the link last posted.
 * xUnit builds a fresh instance per test, so the constructor gives each test an empty folder and
 * Dispose removes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using Link = global::KeymanLink.KeymanLink;

namespace KeymanLinkTests
{
    // Each test has a stand-in root folder of its own; the tests of one class run one at a time.
    public class KeymanLinkTests : IDisposable
    {
        private const string List = "1\tkhmer\n2\tlaokeys\tLao Unicode\n";
        /// <summary>
        /// Goes four folders up from the test output folder; the trailing slash matters because
        /// tests append "keyman.exe" and "keyboards" by plain concatenation.
        /// </summary>
        private static readonly string KeymanFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/keyman/"));
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public KeymanLinkTests()
        {
            Directory.CreateDirectory(root);
            // The variable is process-wide, so it is set again for every test; Link objects
            // created afterwards are expected to find their files in this folder.
            Environment.SetEnvironmentVariable("KEYMANLINK_STUB_ROOT", root);
        }

        public void Dispose()
        {
            // The recursive delete also removes everything the tests wrote, including a copied
            // keyman.exe.
            Directory.Delete(root, true);
        }

        private void Write(string file, string text)
        {
            string path = Path.Combine(root, file);
            // Creates every missing parent folder, so deep paths such as the registry one can be
            // written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // Keyman running with this list, its window owned by this process.
        private void Run(string keyboards = List)
        {
            Write("keyman/keyboards", keyboards);
            // The current process id makes the window's owner a live process;
            // KeymanOnWhileItsWindowsOwnerLives later swaps in the id of a process that has
            // exited.
            Write("windows/Keyman50", Process.GetCurrentProcess().Id.ToString());
        }

        private void Install(string version, string folder)
        {
            // The version, for example "6.0", becomes a folder name, and the file holds the
            // install folder, which must end in a slash.
            Write("registry/HKLM/SOFTWARE/Tavultesoft/keyman/" + version + "/root path", folder);
        }

        private string Active()
        {
            return File.ReadAllText(Path.Combine(root, "keyman/active"));
        }

        [Fact]
        public void CreateLoadsTheListOnlyWhenKeymanRuns()
        {
            var off = new Link();
            Assert.Equal(0, off.KeyboardCount);
            Assert.Null(off.Keyboards);

            Run();
            Assert.Equal(2, new Link().KeyboardCount);
        }

        [Fact]
        public void KeymanOnWhileItsWindowsOwnerLives()
        {
            var link = new Link();
            Assert.False(link.KeymanOn());
            Run();
            Assert.True(link.KeymanOn());

            // "true" exits at once, so after WaitForExit its id names no live process and KeymanOn
            // must turn false even though the window file still exists.
            var gone = Process.Start("true");
            gone.WaitForExit();
            Write("windows/Keyman50", gone.Id.ToString());
            Assert.False(link.KeymanOn());
        }

        [Fact]
        public void GetKeymanVersionFindsSixFirst()
        {
            Install("5.0", KeymanFolder);
            Install("6.0", KeymanFolder);
            object path = null;
            // With 5.0 and 6.0 both installed the result is 60, ten times the version, and the
            // path is the folder plus keyman.exe.
            Assert.Equal(60, new Link().GetKeymanVersion(ref path));
            Assert.Equal(KeymanFolder + "keyman.exe", path);
        }

        [Fact]
        public void GetKeymanVersionPassesAStaleEntryAndGivesZeroWithoutInstall()
        {
            var link = new Link();
            object path = null;
            Assert.Equal(0, link.GetKeymanVersion(ref path));
            Assert.Equal("", path);

            // The temporary folder has no keyman.exe yet, so this 6.0 entry is stale and the 5.0
            // entry gives 50.
            Install("6.0", root + "/");
            Install("5.0", KeymanFolder);
            Assert.Equal(50, link.GetKeymanVersion(ref path));
            Assert.Equal(KeymanFolder + "keyman.exe", path);
        }

        [Fact]
        public void StartKeymanStartsSixAndLoadsItsList()
        {
            Install("6.0", KeymanFolder);
            var link = new Link();
            try
            {
                Assert.True(link.StartKeyman());
                Assert.True(link.KeymanOn());
                Assert.Equal(File.ReadAllLines(KeymanFolder + "keyboards").Length, link.KeyboardCount);
            }
            finally
            {
                // Kills whatever process id the started Keyman wrote, so it does not outlive the
                // test.
                string window = Path.Combine(root, "windows/Keyman50");
                if (File.Exists(window))
                    Process.GetProcessById(int.Parse(File.ReadAllText(window).Trim())).Kill();
            }
        }

        [Fact]
        public void StartKeymanIsFalseForFiveOnlyOrNoWindowInTimeAndTrueWhenRunning()
        {
            var link = new Link();
            Install("5.0", KeymanFolder);
            Assert.False(link.StartKeyman());
            Assert.False(link.KeymanOn());

            // A 6.0 install whose keyman.exe ends without opening its window.
            File.Copy("/bin/true", Path.Combine(root, "keyman.exe"));
            // The copied /bin/true exits without writing the window file, so StartKeyman must give
            // false.
            Install("6.0", root + "/");
            Assert.False(link.StartKeyman());

            Run();
            Assert.True(link.StartKeyman());
        }

        [Fact]
        public void InitializeNamesFromTheNameStoreOrTheFixedArray()
        {
            Run();
            var link = new Link();
            Assert.Equal("khmer", link.Keyboards[0].KbdName);
            Assert.Equal("Lao Unicode", link.Keyboards[1].KbdName);
        }

        [Fact]
        public void InitializeKeepsTheListUntilForceReload()
        {
            Run();
            var link = new Link();
            Write("keyman/keyboards", List + "3\tgreek\n");
            // Without the force flag the two entries already loaded are kept, even though the file
            // now lists three.
            Assert.True(link.Initialize());
            Assert.Equal(2, link.KeyboardCount);
            Assert.True(link.Initialize(true));
            Assert.Equal(3, link.KeyboardCount);
        }

        [Fact]
        public void KeyboardNameIsEmptyOutsideTheList()
        {
            Run();
            var link = new Link();
            Assert.Equal("Lao Unicode", link.KeyboardName(1));
            // Index 2 is past the end of the two-entry list and -1 is before its start; both give
            // an empty name.
            Assert.Equal("", link.KeyboardName(2));
            Assert.Equal("", link.KeyboardName(-1));
        }

        [Fact]
        public void KeymanIdMatchesTheNameCaseSensitively()
        {
            Run();
            var link = new Link();
            Assert.Equal(1, link.KeymanID("khmer"));
            Assert.Equal(-1, link.KeymanID("Khmer"));
        }

        [Fact]
        public void SelectKeymanKeyboardPostsItsIdOrTheNormalKeyboard()
        {
            Run();
            var link = new Link();
            link.SelectKeymanKeyboard("khmer");
            Assert.Equal("1", Active());
            link.SelectKeymanKeyboard("");
            Assert.Equal("-1", Active());
            link.SelectKeymanKeyboard("Lao Unicode");
            // The call with false is expected to leave -1, the normal keyboard's value, in the
            // active file.
            link.SelectKeymanKeyboard("Lao Unicode", false);
            Assert.Equal("-1", Active());
        }

        [Fact]
        public void ActiveKeymanKeyboardIsFromTheListOrNull()
        {
            Run();
            var link = new Link();
            // No active file exists yet; after "2" is written it maps to the second entry,
            // matching KeymanID's 1 for the first.
            Assert.Null(link.ActiveKeymanKeyboard());
            Write("keyman/active", "2");
            Assert.Equal("Lao Unicode", link.ActiveKeymanKeyboard().KbdName);
        }

        [Fact]
        public void JobsThrowWhenKeymanIsNotRunning()
        {
            var link = new Link();
            // Without Run nothing is running, so Initialize is false and every job throws
            // KeymanLinkException.
            Assert.False(link.Initialize());
            Assert.Throws<Link.KeymanLinkException>(() => link.KeyboardName(0));
            Assert.Throws<Link.KeymanLinkException>(() => link.KeymanID("khmer"));
            Assert.Throws<Link.KeymanLinkException>(() => link.SelectKeymanKeyboard("khmer"));
            Assert.Throws<Link.KeymanLinkException>(() => link.ActiveKeymanKeyboard());
        }
    }
}
