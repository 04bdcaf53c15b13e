/*
 * Parses the command line into one of three verb option classes and dispatches to a matching
 * handler. Each handler first fills default credentials, then opens a TestStandEnvironment in a
 * using block so the engine is shut down on every path. Inside that block it runs SequenceFinder
 * or SequenceExecutor. Any error tuple is printed and turned into the Failure exit code.
 */
using System;
using System.Collections.Generic;
using CommandLine;

namespace NationalInstruments.Skyline.TestStandExecutor
{
    internal static class Program
    {
        public static int Main(string[] args)
        {
            // MapResult picks the lambda whose type matches the parsed verb. The errors branch
            // runs for unknown verbs, missing required values or help requests.
            return Parser.Default.ParseArguments<ExecuteCommandOptions, FindCommandOptions, ListCommandOptions>(args)
                .MapResult(
                    (FindCommandOptions options) => FindOptionsParsedEntryPoint(options),
                    (ExecuteCommandOptions options) => ExecuteOptionsParsedEntryPoint(options),
                    (ListCommandOptions options) => ListOptionsParsedEntryPoint(options),
                    errors =>
                    {
                        ReportArgumentErrors(errors);
                        // A literal 1, which equals StatusCodes.Failure.
                        return 1;
                    });
        }

        private static int FindOptionsParsedEntryPoint(FindCommandOptions options)
        {
            // Credentials must be filled before Create, because Login reads Username and Password.
            UseWindowsCredentialsIfNotSpecified(options);
            return FindWithOptions(options);
        }

        private static int ExecuteOptionsParsedEntryPoint(ExecuteCommandOptions options)
        {
            UseWindowsCredentialsIfNotSpecified(options);
            if (string.IsNullOrEmpty(options.ProcessModel))
            {
                // The default applies only to execute. Find and list take no process model.
                options.ProcessModel = TestStandExecutorConstants.Sequences.SequentialModel;                
            }

            return ExecuteWithOptions(options);
        }

        private static int ListOptionsParsedEntryPoint(ListCommandOptions options)
        {
            UseWindowsCredentialsIfNotSpecified(options);
            return ListWithOptions(options);
        }

        private static int FindWithOptions(FindCommandOptions options)
        {
            // Create returns null when login fails. A using block on null skips Dispose, and the
            // null is never dereferenced because the error check comes first.
            using (TestStandEnvironment environment = TestStandEnvironment.Create(options, out TestStandErrorTuple environmentCreationErrorTuple))
            {
                if (environmentCreationErrorTuple != null)
                {
                    Console.WriteLine(environmentCreationErrorTuple.ErrorMessage);
                    return TestStandExecutorConstants.StatusCodes.Failure;
                }

                SequenceFinder finder = new SequenceFinder(environment, options);
                // The absolute path is discarded. Only existence decides the exit code.
                TestStandErrorTuple findErrorTuple = finder.FindSequence(options.SequenceFile, out bool exists, out _);
                if (findErrorTuple != null)
                {
                    Console.WriteLine(findErrorTuple.ErrorMessage);
                    return TestStandExecutorConstants.StatusCodes.Failure;
                }

                if (options.Verbose)
                {
                    // The missing-file message is printed only in verbose mode. Otherwise the only
                    // signal is exit code 1.
                    if (!exists)
                    {
                        Console.WriteLine("Could not find sequence " + options.SequenceFile);
                    }
                }

                // A file that is not found returns Failure even when no COM error occurred.
                return exists ? TestStandExecutorConstants.StatusCodes.Success : TestStandExecutorConstants.StatusCodes.Failure;
            }
        }

        private static int ExecuteWithOptions(ExecuteCommandOptions options)
        {
            using (TestStandEnvironment environment = TestStandEnvironment.Create(options, out TestStandErrorTuple environmentCreationErrorTuple))
            {
                if (environmentCreationErrorTuple != null)
                {
                    Console.WriteLine(environmentCreationErrorTuple.ErrorMessage);
                    return TestStandExecutorConstants.StatusCodes.Failure;
                }

                SequenceExecutor executor = new SequenceExecutor(environment, options);
                // Success is returned only when ExecuteSequence yields no error tuple.
                TestStandErrorTuple executionErrorTuple = executor.ExecuteSequence(options.SequenceFile, options.ProcessModel, options.EntryPoint);
                if (executionErrorTuple != null)
                {
                    Console.WriteLine(executionErrorTuple.ErrorMessage);
                    return TestStandExecutorConstants.StatusCodes.Failure;
                }
            }

            return TestStandExecutorConstants.StatusCodes.Success;
        }

        private static int ListWithOptions(ListCommandOptions options)
        {
            using (TestStandEnvironment environment = TestStandEnvironment.Create(options, out TestStandErrorTuple environmentCreationErrorTuple))
            {
                if (environmentCreationErrorTuple != null)
                {
                    Console.WriteLine(environmentCreationErrorTuple.ErrorMessage);
                    return TestStandExecutorConstants.StatusCodes.Failure;
                }

                // Null options are passed because ListSequences and its helpers never read
                // _options.
                SequenceFinder finder = new SequenceFinder(environment, null);
                TestStandErrorTuple listErrorTuple = finder.ListSequences(options.Filter, out HashSet<string> sequences);
                // Any sequences gathered so far are printed before an error message, so partial
                // output can appear alongside a Failure exit code.
                foreach (var sequence in sequences)
                {
                    Console.WriteLine(sequence);
                }
                    
                if (listErrorTuple != null)
                {
                    Console.WriteLine(listErrorTuple.ErrorMessage);
                    return TestStandExecutorConstants.StatusCodes.Failure;
                }
            }

            return TestStandExecutorConstants.StatusCodes.Success;
        }

        /// <summary>
        /// Mutates the shared options object in place, so later code sees the filled values.
        /// </summary>
        private static void UseWindowsCredentialsIfNotSpecified(CommandLineOptions options)
        {
            if (string.IsNullOrEmpty(options.Username))
            {
                options.Username = Environment.UserName;
            }
            if (string.IsNullOrEmpty(options.Password))
            {
                // Null and empty passwords both become empty, so Login never assigns null.
                options.Password = string.Empty;
            }
        }

        private static void ReportArgumentErrors(IEnumerable<Error> errors)
        {
            foreach (var error in errors)
            {
                // Prints only the error's tag kind, not its detail text.
                Console.WriteLine("Argument parsing error: " + error.Tag);
            }
        }
    }
}
