/*
 * Holds the execute verb's arguments: the sequence file, optional key=value parameters, process
 * model, entry point and event display flag. Program fills missing credentials and the model
 * before SequenceExecutor runs the file.
 */
using System.Collections.Generic;
using CommandLine;

namespace NationalInstruments.Skyline.TestStandExecutor
{
    [Verb("execute", HelpText = "Execute a sequence.")]
    internal class ExecuteCommandOptions : CommandLineOptions
    {
        [Value(0, MetaName = "sequence", Required = true, HelpText = "Sequence File to execute.")]
        public string SequenceFile { get; set; }

        /// <summary>
        /// Each item must split on '=' into exactly two parts, or
        /// SequenceExecutor.ParseSingleParameter throws. For example, "a=1" works but "a=b=c" does
        /// not.
        /// </summary>
        [Value(1, MetaName = "parameters", Required = false, HelpText = "Space-separated list of string parameters of the format: key=value to be written to locals.")]
        public IEnumerable<string> Parameters { get; set; }

        /// <summary>
        /// Program replaces an empty value with SequentialModel.seq.
        /// </summary>
        [Option('m', "model", HelpText = "Name of process model to use.")]
        public string ProcessModel { get; set; }

        /// <summary>
        /// This switch has only the short form -e, with no long name.
        /// </summary>
        [Option('e', Default = "Single Pass", HelpText = "Process entry point.")]
        public string EntryPoint { get; set; }

        [Option('a', "displayAllEvents", Default = false, HelpText = "Display all events from the TestStand engine.")]
        public bool DisplayAllEvents { get; set; }
    }
}
