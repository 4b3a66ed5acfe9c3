/*
 * Runs ResImageMaker end to end on temporary projects and checks the results with outside tools.
 * FAT images are checked with fsck.fat, file and the mtools mdir and mtype, and cramfs images with
 * fsck.cramfs. Each test starts with makeProject, which makes its folder the process's current
 * directory, so relative config paths resolve inside it. Some tests start ResImageMaker.exe under
 * mono, others call FatImageCreator or Config directly, and two reach private static methods of
 * the program class by reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using ImageCreator;
using Xunit;

namespace ResImageMaker.Tests
{
    public class ResImageMakerTests
    {
        /// <summary>
        /// {0} and {1} take extra attributes for each disk; the tests expect each dest image under
        /// the project's res folder.
        /// </summary>
        private const String CONFIG = "<ResImageMaker><Res root=\"../res\">"
            + "<FirstDisk src=\"a\" dest=\"a.img\" {0} /><SecondDisk src=\"b\" dest=\"b.img\" {1} />"
            + "</Res></ResImageMaker>";

        /// <summary>
        /// A folder holding conf/config.xml and res/a, res/b with files; the current directory
        /// is set to it, as a user starts the program from there.
        /// </summary>
        private static String makeProject(String firstDisk, String secondDisk, String name = "project")
        {
            // The Guid suffix gives every call its own folder, and name lets a test put a space
            // into the path.
            String dir = Path.Combine(Path.GetTempPath(), name + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "conf"));
            // The space and lowercase in "sub folder" and "A Long File Name.data" force long-name
            // entries, while README.TXT stays plain 8.3.
            Directory.CreateDirectory(Path.Combine(dir, "res/a/sub folder"));
            Directory.CreateDirectory(Path.Combine(dir, "res/b"));
            File.WriteAllText(Path.Combine(dir, "conf/config.xml"), String.Format(CONFIG, firstDisk, secondDisk));
            File.WriteAllText(Path.Combine(dir, "res/a/README.TXT"), "hello");
            // A fixed, even-second time survives FAT's two-second resolution, so mdir output can
            // be matched.
            File.SetLastWriteTime(Path.Combine(dir, "res/a/README.TXT"), new DateTime(2020, 5, 6, 7, 8, 10));
            File.WriteAllText(Path.Combine(dir, "res/a/sub folder/A Long File Name.data"), "long name");
            File.WriteAllText(Path.Combine(dir, "res/b/secret.txt"), "abc");
            // This is process-wide state, so every later relative path depends on it.
            Environment.CurrentDirectory = dir;
            return dir;
        }

        private static object callProgram(String method, params object[] args)
        {
            // Looks the method up by name among non-public statics of the class in the assembly
            // holding Log. Invoke writes out and ref results back into args, which one test reads.
            MethodInfo info = typeof(Log).Assembly.GetType("ResImageMaker.ResImageMaker").GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static);
            return info.Invoke(null, args);
        }

        /// <summary>
        /// Starts ResImageMaker.exe as a user does, in the current directory, with mkcramfs.exe
        /// beside it.
        /// </summary>
        private static String runProgram(String args)
        {
            return run("mono", String.Format("\"{0}\" {1}", PROGRAM, args));
        }

        private static readonly String PROGRAM = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ResImageMaker.exe");

        private static String run(String tool, String args, int exitCode = 0)
        {
            ProcessStartInfo start = new ProcessStartInfo(tool, args);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process p = Process.Start(start))
            {
                // Output is joined and shown in the assert message when the exit code differs.
                String output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == exitCode, String.Format("{0} {1}: {2}", tool, args, output));
                return output;
            }
        }

        [Fact]
        public void buildModeWritesBothDisksThatMtoolsReadsBack()
        {
            // FirstDisk asks for FAT12; SecondDisk sets no type and is expected to come out FAT16.
            String dir = makeProject("fsType=\"FAT12\"", "decrypt=\"1\"");
            runProgram("conf/config.xml");

            String firstImg = Path.Combine(dir, "res/a.img");
            String secondImg = Path.Combine(dir, "res/b.img");
            // -n only checks, with no repairs.
            run("/sbin/fsck.fat", "-n " + firstImg);
            run("/sbin/fsck.fat", "-n " + secondImg);
            Assert.Contains("FAT (12 bit)", run("file", firstImg));
            Assert.Contains("FAT (16 bit)", run("file", secondImg));
            Assert.Matches("README +TXT +5 2020-05-06 +7:08", run("mdir", "-i " + firstImg + " ::/"));
            Assert.Contains("A Long File Name.data", run("mdir", "-i " + firstImg + " \"::/sub folder\""));
            Assert.Equal("long name", run("mtype", "-i " + firstImg + " \"::/sub folder/A Long File Name.data\""));
            // decrypt="1": every byte XORed with the key, 'a' ^ 0x5A is ';'.
            Assert.Equal(";89", run("mtype", "-i " + secondImg + " ::/secret.txt"));
        }

        [Theory]
        [InlineData(FatType.FAT12, "FAT (12 bit)")]
        [InlineData(FatType.FAT16, "FAT (16 bit)")]
        [InlineData(FatType.FAT32, "FAT (32 bit)")]
        public void eachFatTypeIsReadAsThatType(FatType fatType, String fileSays)
        {
            String dir = makeProject("", "");
            String img = Path.Combine(dir, "res/a.img");
            // alignSize 0 and maxSize 0 mean no alignment beyond a sector and no limit; even this
            // tiny tree gets the type's minimum cluster count.
            Assert.Equal(Err.ERR_OK, new FatImageCreator().create(Path.Combine(dir, "res/a"), img, fatType, 0, 0));
            run("/sbin/fsck.fat", "-n " + img);
            Assert.Contains(fileSays, run("file", img));
            Assert.Equal("hello", run("mtype", "-i " + img + " ::/README.TXT"));
        }

        [Fact]
        public void queryModeGivesTheAlignedSizeThatIsWritten()
        {
            // 64 KB alignment makes the size in KB exact.
            String dir = makeProject("alignSize=\"64\"", "");
            runProgram("conf/config.xml");

            Configuration.Config config = new Configuration.Config();
            Assert.True(config.load(Path.Combine(dir, "conf/config.xml")));
            // args holds config, the res root, the disk's element name, a Log and a slot for the
            // size, read back from args[4].
            object[] args = new object[] { config, Path.Combine(dir, "res"), "FirstDisk", new Log(), 0L };
            Assert.True((bool)callProgram("queryImageSize", args));
            long length = new FileInfo(Path.Combine(dir, "res/a.img")).Length;
            Assert.Equal(length / 1024, (long)args[4]);
            // The image written in build mode is a whole number of 64 KB blocks.
            Assert.Equal(0, length % (64 * 1024));
        }

        [Fact]
        public void filesInfoThenCmpFindsAddedRemovedAndChangedFiles()
        {
            String dir = makeProject("", "");
            Configuration.Config config = new Configuration.Config();
            config.load(Path.Combine(dir, "conf/config.xml"));
            // The "saved" message box after the first disk's listing waits for a click: timeout ends it.
            run("xvfb-run", String.Format("-a timeout 5 mono \"{0}\" conf/config.xml -filesinfo", PROGRAM), 124);
            // Runs straight away for the second disk's listing, since the timed-out run may not
            // have reached it.
            Assert.True((bool)callProgram("saveCurFilesInfo", config, Path.Combine(dir, "res"), "SecondDisk", new Log()));

            // Nothing changed: -cmp opens no message box and logs nothing.
            runProgram("conf/config.xml -cmp");
            // An empty log means nothing changed.
            Assert.Equal("", File.ReadAllText(Path.Combine(dir, "res/a.img_CmpLog.txt")));

            // Same length but different bytes, so only the MD5 tells them apart.
            File.WriteAllText(Path.Combine(dir, "res/a/README.TXT"), "HELLO");
            File.WriteAllText(Path.Combine(dir, "res/a/NEW.TXT"), "new");
            File.Delete(Path.Combine(dir, "res/a/sub folder/A Long File Name.data"));
            String img = Path.Combine(dir, "res/a.img");
            // Three differences: one changed, one added and one removed.
            Assert.Equal(3, new FatImageCreator().compareFilesInfo(Path.Combine(dir, "res/a"), img));
            String log = File.ReadAllText(img + "_CmpLog.txt");
            Assert.Contains("changed: README.TXT", log);
            Assert.Contains("added: NEW.TXT", log);
            Assert.Contains("removed: sub folder/A Long File Name.data", log);

            // With no listing saved, every file counts as added.
            File.Delete(img + "_ImgLog.txt");
            // Only README.TXT and NEW.TXT are left.
            Assert.Equal(2, new FatImageCreator().compareFilesInfo(Path.Combine(dir, "res/a"), img));
        }

        [Fact]
        public void createRefusesAMissingSourceAndAnImageOverMaxSize()
        {
            String dir = makeProject("", "");
            String img = Path.Combine(dir, "res/a.img");
            Assert.Equal(Err.ERR_SRC_NOT_EXIST, new FatImageCreator().create(Path.Combine(dir, "res/none"), img, FatType.FAT16, 0, 0));
            // FAT16 needs at least 4085 clusters, about 2091520 bytes at the smallest cluster
            // size, which is over 1024 KB.
            Assert.Equal(Err.ERR_OVER_MAX_SIZE, new FatImageCreator().create(Path.Combine(dir, "res/a"), img, FatType.FAT16, 0, 1024));
            // The refusal comes before the file is opened.
            Assert.False(File.Exists(img));
        }

        [Fact]
        public void configGivesEmptyForMissingAttributeOrElement()
        {
            String dir = makeProject("", "");
            Configuration.Config config = new Configuration.Config();
            // The missing file and the unclosed root element both make load return false.
            Assert.False(config.load(Path.Combine(dir, "conf/none.xml")));
            File.WriteAllText(Path.Combine(dir, "conf/bad.xml"), "<ResImageMaker>");
            Assert.False(config.load(Path.Combine(dir, "conf/bad.xml")));
            Assert.True(config.load(Path.Combine(dir, "conf/config.xml")));
            Assert.Equal("a", config.getConfigAttributeValue("src", new String[] { "ResImageMaker", "Res", "FirstDisk" }));
            // {0} was left empty, so FirstDisk has no fsType.
            Assert.Equal("", config.getConfigAttributeValue("fsType", new String[] { "ResImageMaker", "Res", "FirstDisk" }));
            // A missing element also gives "".
            Assert.Equal("", config.getConfigAttributeValue("src", new String[] { "ResImageMaker", "Res", "ThirdDisk" }));
        }

        [Fact]
        public void cramfsDiskIsMadeByMkcramfsInAPathWithASpace()
        {
            // The trailing space in the folder name puts a space in every path. The second disk is
            // limited to 1 KB.
            String dir = makeProject("fsType=\"CRAMFS\" alignSize=\"64\"", "fsType=\"CRAMFS\" maxSize=\"1\"", "cramfs project ");
            String output = runProgram("conf/config.xml");
            String img = Path.Combine(dir, "res/a.img");
            run("/sbin/fsck.cramfs", "\"" + img + "\"");
            // Alignment is applied to the cramfs image too.
            Assert.Equal(0, new FileInfo(img).Length % (64 * 1024));
            // The second disk is over maxSize: mkcramfs fails, and so does the build.
            Assert.Contains("mkcramfs failed with exit code 1!", output);
            // The failed second disk keeps the build from reporting success.
            Assert.DoesNotContain("Res Image make success!", output);
        }
    }
}
