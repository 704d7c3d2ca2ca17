/*
 * Runs the extractor and updater executables under Mono as child processes in fresh temp folders,
 * then checks their exit codes and the files they leave behind. Helpers build temp folders and zip
 * archives from name and data pairs, start each process with a working folder and an optional
 * HOME, and press Escape while it runs. The extractor tests expect overwriting and new subfolders
 * to work, exit code 2 with only a zip argument, exit code 1 for an entry above the target, and
 * exe entries to be written only once the signing certificate has been added. The updater tests
 * read pos.log to see what pos.exe was restarted with.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Xunit;

// Message boxes take keys from the focus, so the programs are run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    public class ProgramsTests
    {
        /// <summary>
        /// The test output folder, which holds the kit executables and pos.exe that the tests copy
        /// and run.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        // Runs a command, or a kit exe under Mono, and sends Escape about once a second while it
        // runs: Cancel in a Retry/Cancel box, and it closes an OK box.
        static int Run(string dir, string command, string args, string home = null)
        {
            // For example, "extractor.exe" with args "a b" becomes mono "<Bin>/extractor.exe" a b,
            // while openssl, osslsigncode and certmgr run directly.
            if (command.EndsWith(".exe"))
            {
                args = Quote(Path.Combine(Bin, command)) + " " + args;
                command = "mono";
            }
            ProcessStartInfo start = new ProcessStartInfo(command, args) { UseShellExecute = false, WorkingDirectory = dir };
            // The same home folder is passed to both certmgr and the extractor, so a certificate
            // added in one run is seen by the next.
            if (home != null)
                start.EnvironmentVariables["HOME"] = home;
            using (Process p = Process.Start(start))
            {
                // A process that ends within the first second gets no key at all.
                while (!p.WaitForExit(1000))
                    Process.Start("xdotool", "key Escape").WaitForExit();
                return p.ExitCode;
            }
        }

        static string Quote(string s)
        {
            // Keeps paths that contain spaces as one argument.
            return "\"" + s + "\"";
        }

        static string NewDir()
        {
            // Each call gets a new random folder under the temp path, so tests share no files.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        static void Zip(string path, params (string Name, byte[] Data)[] entries)
        {
            // Disposing the archive also closes the file stream. Entry names are stored as given,
            // so "sub/b.txt" holds a folder and "../x" points one level up.
            using (ZipArchive archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                foreach (var entry in entries)
                    using (Stream s = archive.CreateEntry(entry.Name).Open())
                        s.Write(entry.Data, 0, entry.Data.Length);
        }

        static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        // An install folder with the extractor and the pos.exe stand-in, as the updater expects.
        static string InstallFolder()
        {
            string dir = NewDir();
            foreach (string exe in new[] { "extractor.exe", "pos.exe" })
                File.Copy(Path.Combine(Bin, exe), Path.Combine(dir, exe));
            return dir;
        }

        // The updater does not wait for pos.exe, so its log is awaited.
        static string[] PosLog(string dir)
        {
            string log = Path.Combine(dir, "pos.log");
            // Waits up to 100 × 100 ms, or 10 s, then another 500 ms for the writing to finish. If
            // the log never appears, ReadAllLines throws and the test fails.
            for (int i = 0; i < 100 && !File.Exists(log); i++)
                Thread.Sleep(100);
            Thread.Sleep(500);
            return File.ReadAllLines(log);
        }

        [Fact]
        public void ExtractorUnpacksOverTheOldFiles()
        {
            string dir = NewDir(), zip = Path.Combine(NewDir(), "u.zip");
            File.WriteAllText(Path.Combine(dir, "a.txt"), "old");
            Zip(zip, ("a.txt", Bytes("new")), ("sub/b.txt", Bytes("b")));
            Assert.Equal(0, Run(dir, "extractor.exe", Quote(zip) + " " + Quote(dir)));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(dir, "sub", "b.txt")));
            // With no target folder argument, the test expects exit code 2.
            Assert.Equal(2, Run(dir, "extractor.exe", Quote(zip)));
        }

        [Fact]
        public void ExtractorWritesNothingOutsideTheFolder()
        {
            string root = NewDir(), dir = Directory.CreateDirectory(Path.Combine(root, "pos")).FullName, zip = Path.Combine(root, "u.zip");
            // Because dir is root/pos, this entry would land at root/evil.txt.
            Zip(zip, ("../evil.txt", Bytes("x")));
            Assert.Equal(1, Run(dir, "extractor.exe", Quote(zip) + " " + Quote(dir)));
            Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
        }

        [Fact]
        public void ExtractorReplacesAnExeOnlyWhenItsSignerIsTrusted()
        {
            // The home folder holds the zip, the key, the certificate and the signed copy, and it
            // also serves as HOME.
            string home = NewDir(), dir = NewDir(), zip = Path.Combine(home, "u.zip"), signed = Path.Combine(home, "pos.exe");
            // Creates a self-signed certificate valid for two days, with an unencrypted key.
            Assert.Equal(0, Run(home, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.crt -days 2 -subj \"/O=Example Vendor SA/OU=vendor.example/CN=test\""));
            Assert.Equal(0, Run(home, "osslsigncode", "sign -certs c.crt -key k.pem -in " + Quote(Path.Combine(Bin, "pos.exe")) + " -out pos.exe"));
            File.WriteAllText(Path.Combine(dir, "pos.exe"), "old");
            // The second entry has an upper-case extension but the same signed bytes.
            Zip(zip, ("pos.exe", File.ReadAllBytes(signed)), ("other.EXE", File.ReadAllBytes(signed)));
            Assert.Equal(0, Run(dir, "extractor.exe", Quote(zip) + " " + Quote(dir), home));
            // Before the certificate is added, the run still exits 0, but it leaves pos.exe
            // unchanged, writes no other.EXE and leaves no temp.exe behind.
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "pos.exe")));
            Assert.False(File.Exists(Path.Combine(dir, "temp.exe")));
            Assert.False(File.Exists(Path.Combine(dir, "other.EXE")));

            // After the certificate is added to the Trust store under the same HOME, the same zip
            // replaces pos.exe byte for byte.
            Assert.Equal(0, Run(home, "certmgr", "-add -c Trust c.crt", home));
            Assert.Equal(0, Run(dir, "extractor.exe", Quote(zip) + " " + Quote(dir), home));
            Assert.Equal(File.ReadAllBytes(signed), File.ReadAllBytes(Path.Combine(dir, "pos.exe")));
        }

        [Fact]
        public void UpdaterUnpacksThenRestartsPosWithItsArguments()
        {
            string dir = InstallFolder();
            Zip(Path.Combine(dir, "update.zip"), ("a.txt", Bytes("new")));
            // The first two arguments are the zip and the target folder, and the rest go to
            // pos.exe. The quoted name must arrive as a single argument.
            Assert.Equal(0, Run(dir, "updater.exe", "update.zip . --user \"Jan Kowalski\""));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.Equal(new[] { "--user", "Jan Kowalski" }, PosLog(dir));
        }

        [Fact]
        public void UpdaterRestartsPosAfterAFailedUpdateButNotWithOneArgument()
        {
            string dir = InstallFolder();
            // With only one argument, the updater exits 0 and does not start pos.exe.
            Assert.Equal(0, Run(dir, "updater.exe", "missing.zip"));
            Assert.False(File.Exists(Path.Combine(dir, "pos.log")));
            // With a folder given, a missing zip still ends in a restart with no arguments, so the
            // log is empty.
            Assert.Equal(0, Run(dir, "updater.exe", "missing.zip ."));
            Assert.Empty(PosLog(dir));
        }
    }
}
