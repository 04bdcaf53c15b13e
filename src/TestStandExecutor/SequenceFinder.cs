/*
 * Locates sequence files through the TestStand engine. FindSequence resolves one name with the
 * engine's FindFile. ListSequences walks every enabled search directory, collects .seq file names,
 * and drops files under TestStand's component, private and selected public folders. The optional
 * filter treats '*' as a wildcard. Only FindSequence reads _options, so ListSequences works with
 * null options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Utility;

namespace NationalInstruments.Skyline.TestStandExecutor
{
    internal class SequenceFinder
    {
        private TestStandEnvironment _environment;
        private FindCommandOptions _options;

        public SequenceFinder(TestStandEnvironment environment, FindCommandOptions options)
        {
            _environment = environment;
            _options = options;
        }

        public TestStandErrorTuple FindSequence(string sequenceFileName, out bool exists, out string absolutePath)
        {
            try
            {
                var engine = _environment.ApplicationManager.GetEngine();
                // Prompts are disabled and the found directory is not added to the search list, so
                // lookup is non-interactive and leaves engine state unchanged.
                exists = engine.FindFile(sequenceFileName, out absolutePath, out _, NationalInstruments.TestStand.Interop.API.FindFilePromptOptions.FindFile_PromptDisable, NationalInstruments.TestStand.Interop.API.FindFileSearchListOptions.FindFile_AddDirToSrchList_No, false, System.Type.Missing);
            }
            catch (COMException comException)
            {
                // Both out values must be assigned before returning, so they get defaults here.
                exists = false;
                absolutePath = null;
                return new TestStandErrorTuple(comException);
            }

            // Needs non-null _options, unlike ListSequences.
            if (_options.Verbose & exists)
            {
                Console.WriteLine("Found sequence at " + absolutePath);
            }

            return null;
        }

        public TestStandErrorTuple ListSequences(string filter, out HashSet<string> matchingSequences)
        {
            // A set of bare file names. The same name found in two directories appears once.
            matchingSequences = new HashSet<string>();
            var engine = _environment.ApplicationManager.GetEngine();
            var searchDirectories = engine.SearchDirectories;
            foreach (var item in searchDirectories)
            {
                var searchDirectory = (SearchDirectory)item;
                if (searchDirectory.Disabled)
                {
                    // Skip disabled search directories
                    continue;
                }

                // Entries with an empty path are skipped before any file system access.
                if (string.IsNullOrEmpty(searchDirectory.Path))
                {
                    continue;
                }

                try
                {
                    matchingSequences.UnionWith(GetSequencesInSearchDirectory(searchDirectory, filter));
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    // Skip search directories that do not exist or cannot be read
                }
            }
            // The error tuple is always null here, so callers rely on the printed list.
            TestStandEnvironment.ReleaseComResource(searchDirectories);
            return null;
        }

        private IEnumerable<string> GetSequencesInSearchDirectory(SearchDirectory searchDirectory, string filter)
        {            
            string regex;
            SearchOption searchOption = SearchOption.TopDirectoryOnly;
            // The directory's own SearchSubdirectories flag decides recursion.
            if (searchDirectory.SearchSubdirectories)
            {
                searchOption = SearchOption.AllDirectories;
            }

            var files = Directory.GetFiles(searchDirectory.Path, "*.*", searchOption)
                .Where(file => Path.GetExtension(file).Equals(".seq", StringComparison.OrdinalIgnoreCase))
                .Where(file => !DirectoryBlacklist().Any(blacklistedDirectory => file.StartsWith(blacklistedDirectory, StringComparison.Ordinal)))
                .Select(file => Path.GetFileName(file));

            if (string.IsNullOrEmpty(filter))
            {
                return files;
            }

            // Example: filter "Test*.seq" splits into "Test" and ".seq", which are escaped and
            // joined into ^Test.*?\.seq$. The anchors force a whole-name match.
            regex = "^" + string.Join(".*?", filter.Split("*".ToCharArray()).Select(s => Regex.Escape(s)).ToArray()) + "$";
            return files.Where(file => Regex.IsMatch(file, regex));
        }

        /// <summary>
        /// Holds the Components and Private paths plus each name from
        /// TestStandPublicDirectoryBlacklist combined under the Public path.
        /// </summary>
        private List<string> DirectoryBlacklist()
        {
            List<string> blacklist = new List<string>();
            var engine = _environment.ApplicationManager.GetEngine();

            blacklist.Add(engine.GetTestStandPath(NationalInstruments.TestStand.Interop.API.TestStandPaths.TestStandPath_Components));
            blacklist.Add(engine.GetTestStandPath(NationalInstruments.TestStand.Interop.API.TestStandPaths.TestStandPath_Private));

            foreach (string subdirectory in TestStandExecutorConstants.Paths.TestStandPublicDirectoryBlacklist)
            {
                blacklist.Add(Path.Combine(engine.GetTestStandPath(NationalInstruments.TestStand.Interop.API.TestStandPaths.TestStandPath_Public), subdirectory));
            }

            return blacklist;
        }
    }
}
