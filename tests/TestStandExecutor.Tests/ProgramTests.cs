/*
 * Runs Program.Main in-process for the find, list and execute verbs and for an unknown verb, and
 * checks exit codes and printed text. Each test instance builds a temporary root holding
 * TestSequences with Board.seq, sub/Bolt.seq and Power.seq, points the TestStand variable at
 * root/TestStand, and makes the root the working directory. Dispose restores the working directory
 * and deletes the whole tree. Run captures the console output around each call.
 */
using System;
using System.IO;
using Xunit;

namespace NationalInstruments.Skyline.TestStandExecutor.Tests
{
    // The tests share the console, the working directory and the TestStand setting: one class keeps them in one collection.
    public class ProgramTests : IDisposable
    {
        private readonly string _previousDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own random folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "TestSequences", "sub"));
            File.WriteAllText(Path.Combine(_root, "TestSequences", "Board.seq"), string.Empty);
            File.WriteAllText(Path.Combine(_root, "TestSequences", "sub", "Bolt.seq"), string.Empty);
            File.WriteAllText(Path.Combine(_root, "TestSequences", "Power.seq"), string.Empty);
            // Engine reads this variable for its folder, so its Components and Public folders land
            // under the root and are deleted with it; the variable stays set after Dispose.
            Environment.SetEnvironmentVariable("TestStand", Path.Combine(_root, "TestStand"));
            Directory.SetCurrentDirectory(_root);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_previousDirectory);
            Directory.Delete(_root, true);
        }

        [Fact]
        public void FindSearchesSubfoldersAndFailsForMissingFile()
        {
            (int exitCode, string output) = Run("find", "Bolt.seq", "-v", "-u", "administrator");
            // Bolt.seq sits only in TestSequences/sub, so the reported path shows that subfolders
            // are searched; -u administrator logs in before the search.
            Assert.Equal(0, exitCode);
            Assert.Contains("Logged in as auto-generated user: administrator", output);
            Assert.Contains("Found sequence at " + Path.Combine(_root, "TestSequences", "sub", "Bolt.seq"), output);

            (exitCode, output) = Run("find", "Nope.seq", "-v");
            // When there is no match, the verb exits with 1.
            Assert.Equal(1, exitCode);
            Assert.Contains("Could not find sequence Nope.seq", output);
        }

        [Fact]
        public void ListFiltersNamesAndLeavesOutTestStandFolders()
        {
            // Examples and Station both sit under Public, yet only Deployed.seq is expected below,
            // so Examples is left out of the listing.
            Directory.CreateDirectory(Path.Combine(_root, "TestStand", "Public", "Examples"));
            Directory.CreateDirectory(Path.Combine(_root, "TestStand", "Public", "Station"));
            File.WriteAllText(Path.Combine(_root, "TestStand", "Public", "Examples", "Demo.seq"), string.Empty);
            File.WriteAllText(Path.Combine(_root, "TestStand", "Public", "Station", "Deployed.seq"), string.Empty);

            (int exitCode, string output) = Run("list");
            Assert.Equal(0, exitCode);
            // Lines sorts the output ordinally, so the order in which the listing prints does not
            // matter.
            Assert.Equal(new[] { "Board.seq", "Bolt.seq", "Deployed.seq", "Power.seq" }, Lines(output));

            (exitCode, output) = Run("list", "Bo*");
            // Bo* matches Board.seq and Bolt.seq but not Power.seq.
            Assert.Equal(new[] { "Board.seq", "Bolt.seq" }, Lines(output));

            // With TestSequences gone, the list still succeeds and shows only the Station file.
            Directory.Delete(Path.Combine(_root, "TestSequences"), true);
            (exitCode, output) = Run("list");
            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { "Deployed.seq" }, Lines(output));
        }

        [Fact]
        public void ExecuteWritesParametersAndRunsToItsEnd()
        {
            (int exitCode, string output) = Run("execute", "Board.seq", "serial=42", "slot=3", "-v", "-a");
            // The -v switch echoes serial=42 and slot=3; UIMsg_EndExecution shows that the run
            // reached its end.
            Assert.Equal(0, exitCode);
            Assert.Contains("Setting property serial=42", output);
            Assert.Contains("Setting property slot=3", output);
            Assert.Contains("Engine event: UIMsg_EndExecution", output);

            (exitCode, output) = Run("execute", "Board.seq", "serial", "-a");
            // A parameter without = fails before any execution is created, so no engine event is
            // printed.
            Assert.Equal(1, exitCode);
            Assert.Contains("Incorrectly formatted property: serial", output);
            Assert.DoesNotContain("Engine event", output);

            (exitCode, output) = Run("execute", "Board.seq", "-m", "Nope.seq");
            // -m names the process model; a model that cannot be found fails the lookup with exit
            // code 1.
            Assert.Equal(1, exitCode);
            Assert.Contains("Could not find file: Nope.seq", output);
        }

        [Fact]
        public void BadVerbIsAnArgumentError()
        {
            (int exitCode, string output) = Run("bogus");
            Assert.Equal(1, exitCode);
            // An unknown verb is reported as an argument parsing error with exit code 1.
            Assert.Contains("Argument parsing error: BadVerbSelectedError", output);
        }

        private static (int, string) Run(params string[] args)
        {
            TextWriter previousOut = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The output is read inside the try, before the finally block restores
                // Console.Out; that block also runs when Main throws.
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(previousOut);
            }
        }

        private static string[] Lines(string output)
        {
            // Splitting on Environment.NewLine with RemoveEmptyEntries drops the empty piece after
            // the last newline; the ordinal sort puts Board.seq before Bolt.seq because 'a' comes
            // before 'l'.
            string[] lines = output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Array.Sort(lines, StringComparer.Ordinal);
            return lines;
        }
    }
}
