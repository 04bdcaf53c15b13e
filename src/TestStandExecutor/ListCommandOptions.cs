/*
 * Holds the list verb's arguments: the shared login switches plus an optional name filter.
 */
using CommandLine;

namespace NationalInstruments.Skyline.TestStandExecutor
{
    [Verb("list", HelpText = "Lists discovered sequences")]
    internal class ListCommandOptions : CommandLineOptions
    {       
        /// <summary>
        /// SequenceFinder escapes every character except '*', which matches any run of characters.
        /// Null or empty lists all files.
        /// </summary>
        [Value(0, MetaName = "sequence", Required = false, Default = null, HelpText = "Regex filter for search.")]
        public string Filter { get; set; }
    }
}
