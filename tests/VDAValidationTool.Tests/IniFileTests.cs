/*
 * Tests an IniFile class and a separate IniWrite.exe tool against INI files kept in a throwaway
 * temp directory. Each test gets a fresh file path from NewPath, writes through one call and reads
 * back through another, so the assertions check what reached the file. xUnit builds the class anew
 * for each test and calls Dispose afterwards, which deletes the directory and everything written
 * into it. RunIniWrite starts the tool under mono and fails the test on any nonzero exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using VDAValidationTool;
using Xunit;

namespace VDAValidationTool.Tests
{
    public class IniFileTests : IDisposable
    {
        /// <summary>
        /// A random name per instance keeps tests from sharing files; the field initializer runs
        /// before the constructor creates the directory.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public IniFileTests()
        {
            Directory.CreateDirectory(directory);
        }

        public void Dispose()
        {
            // Recursive delete is needed because tests leave files inside; a non-recursive Delete
            // throws on a non-empty directory.
            Directory.Delete(directory, true);
        }

        /// <summary>
        /// Only builds a name and creates no file, which ErrorTellsWhetherTheFileExists relies on
        /// to see a missing file.
        /// </summary>
        private string NewPath()
        {
            return Path.Combine(directory, Path.GetRandomFileName() + ".ini");
        }

        private static string RunIniWrite(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IniWrite.exe");
            // Quoting each argument keeps paths with spaces whole, e.g. args p and [DEBUG]LEVEL=5
            // become "exe" "p" "[DEBUG]LEVEL=5".
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + string.Join("\" \"", args) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(info))
            {
                // Reading all output before waiting keeps the child from blocking on a full pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void IniWriteWritesEachEntryAndPrintsUsageWithoutOne()
        {
            string path = NewPath();
            RunIniWrite(path, "[DEBUG]LEVEL=5", "[App]Name=demo");
            IniFile iniFile = new IniFile(path);
            Assert.Equal("5", iniFile.Read("DEBUG", "LEVEL"));
            Assert.Equal("demo", iniFile.Read("App", "Name"));

            string missing = NewPath();
            // With only a path and no entry, the tool is expected to print usage text, exit 0 and
            // create no file.
            Assert.StartsWith("Invalid number of arguments:", RunIniWrite(missing));
            Assert.False(File.Exists(missing));
        }

        [Fact]
        public void WriteThenReadReplacesAKeyWhateverItsCase()
        {
            IniFile iniFile = new IniFile(NewPath());
            iniFile.Write("DEBUG", "LEVEL", "5");
            // Two lines expected means one section header and one key, so the lowercase write
            // replaced the entry rather than adding another.
            iniFile.Write("debug", "level", "7");
            Assert.Equal("7", iniFile.Read("DEBUG", "LEVEL"));
            Assert.Equal(2, File.ReadAllLines(iniFile.FilePath).Length);
        }

        [Fact]
        public void ReadWithDefGivesTheNumberOrTheDefault()
        {
            IniFile iniFile = new IniFile(NewPath());
            iniFile.Write("DEBUG", "LEVEL", "5");
            // The int overload parses the stored text; a missing key gives the default 9, while
            // the string overload gives an empty string.
            Assert.Equal(5, iniFile.Read("DEBUG", "LEVEL", 9));
            Assert.Equal(9, iniFile.Read("DEBUG", "MISSING", 9));
            Assert.Equal("", iniFile.Read("DEBUG", "MISSING"));
        }

        [Fact]
        public void DeleteKeyRemovesOnlyThatKey()
        {
            IniFile iniFile = new IniFile(NewPath());
            // Entries use the packed [Section]Key=value form that IniWrite also accepts.
            iniFile.Write(new[] { "[DEBUG]LEVEL=5", "[DEBUG]MODE=fast", "[App]Name=demo" });
            iniFile.DeleteKey("DEBUG", "LEVEL");
            Assert.Equal("", iniFile.Read("DEBUG", "LEVEL"));
            Assert.Equal("fast", iniFile.Read("DEBUG", "MODE"));
            Assert.Equal("demo", iniFile.Read("App", "Name"));
        }

        [Fact]
        public void WriteWithAPathWritesToThatFile()
        {
            IniFile iniFile = new IniFile(NewPath());
            string other = NewPath();
            // The path argument redirects only this write, so the instance's own file is never
            // created.
            iniFile.Write("App", "Name", "demo", other);
            Assert.Equal("demo", new IniFile(other).Read("App", "Name"));
            Assert.False(File.Exists(iniFile.FilePath));
        }

        [Fact]
        public void UnPackSplitsAtTheFirstEqualsAndEmptiesAFailedEntry()
        {
            IniFile iniFile = new IniFile(NewPath());
            // Splitting at the first equals sign keeps a=b whole; an entry without a bracketed
            // section yields three empty strings.
            Assert.Equal(new[] { "S", "K", "a=b" }, iniFile.UnPackSectionKeyValueEntry("[S]K=a=b"));
            Assert.Equal(new[] { "", "", "" }, iniFile.UnPackSectionKeyValueEntry("K=a"));
        }

        [Fact]
        public void ErrorTellsWhetherTheFileExists()
        {
            string path = NewPath();
            IniFile missing = new IniFile(path);
            Assert.True(missing.IsError);
            Assert.Equal("File does not exist: " + path, missing.Error);

            // IsError is fixed when an instance is built, so a new instance is needed to see that
            // the file now exists.
            File.WriteAllText(path, "");
            Assert.False(new IniFile(path).IsError);
        }
    }
}
