/*
 * Holds the find verb's arguments: the shared login switches plus the required sequence file name
 * to locate.
 */
using CommandLine;

namespace NationalInstruments.Skyline.TestStandExecutor
{
    [Verb("find", HelpText = "Find a sequence file.")]
    internal class FindCommandOptions : CommandLineOptions
    {
        [Value(0, MetaName = "sequence", Required = true, HelpText = "Sequence File to find.")]
        public string SequenceFile { get; set; }
    }
}
