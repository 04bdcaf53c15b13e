/*
 * Runs a sequence file through the TestStand engine and waits for it to finish. FindSequence
 * resolves the file through SequenceFinder using a copy of the caller's credentials.
 * HandleUIMessage watches engine UI messages, prints errors and events as configured, and signals
 * _executionCompletedEvent when the tracked execution ends. ParseParameters turns key=value
 * strings into pairs. Dispose releases the wait handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.UI;
using NationalInstruments.TestStand.Utility;
using Type = System.Type;

namespace NationalInstruments.Skyline.TestStandExecutor
{
    internal partial class SequenceExecutor : IDisposable
    {
        private TestStandEnvironment _environment;
        private ExecuteCommandOptions _options;
        /// <summary>
        /// 60,000 ms is 60 seconds.
        /// </summary>
        private const int ExecutionTimeoutMilliseconds = 60_000;        
        /// <summary>
        /// Auto-reset, so one Set releases exactly one waiter and the event then returns to
        /// unsignaled.
        /// </summary>
        private readonly AutoResetEvent _executionCompletedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Only an EndExecution message whose execution Id matches this value signals completion.
        /// End messages from other executions are ignored.
        /// </summary>
        private int _executionId;
        private bool _disposed;

        public SequenceExecutor(TestStandEnvironment environment, ExecuteCommandOptions options)
        {
            _environment = environment;
            _options = options;
        }

        private TestStandErrorTuple FindSequence(string sequenceFileName, out string absolutePath)
        {
            // SequenceFinder takes FindCommandOptions, so the execute options are copied field by
            // field to keep its verbose output consistent.
            SequenceFinder finder = new SequenceFinder(_environment,
                new FindCommandOptions()
                {
                    SequenceFile = _options.SequenceFile, 
                    Password = _options.Password, 
                    Username = _options.Username, 
                    Verbose = _options.Verbose
                });

            TestStandErrorTuple findSequenceErrorTuple = finder.FindSequence(sequenceFileName, out bool exists, out absolutePath);
            if (findSequenceErrorTuple != null)
            {
                return findSequenceErrorTuple;
            }
            
            // A file that is not found without a COM error is still turned into a Failure tuple,
            // so callers only need a null check.
            if (!exists)
            {
                return new TestStandErrorTuple(TestStandExecutorConstants.StatusCodes.Failure, $"Could not find file: {sequenceFileName}");
            }

            return null;
        }

        private void HandleUIMessage(UIMessage message)
        {
            if (message.Event.Equals(UIMessageCodes.UIMsg_EndExecution) && message.Execution.Id.Equals(_executionId))
            {
                _executionCompletedEvent.Set();
            }

            // The execution and its error object are fetched only in verbose mode, and both are
            // released right after the message prints.
            if (message.Event.Equals(UIMessageCodes.UIMsg_Error) && _options.Verbose)
            {
                NationalInstruments.TestStand.Interop.API.Execution execution = message.Execution;
                PropertyObject errorObject = execution.ErrorObject;
                Console.WriteLine(errorObject.GetValString("Msg", 0));
                TestStandEnvironment.ReleaseComResource(execution);
                TestStandEnvironment.ReleaseComResource(errorObject);
            }

            if (_options.DisplayAllEvents)
            {
                Console.WriteLine("Engine event: " + message.Event);
            }

            // Every message is acknowledged, whatever its event type.
            message.Acknowledge();
        }

        private static IEnumerable<KeyValuePair<string, string>> ParseParameters(IEnumerable<string> properties)
        {
            // Select is lazy, so a malformed entry throws ArgumentException only when the result
            // is enumerated, not here.
            return properties.Select(ParseSingleParameter);
        }

        private static KeyValuePair<string, string> ParseSingleParameter(string property)
        {
            // For example, "key=" splits into "key" and "" and is accepted with an empty value.
            // "key" alone gives one part and throws.
            string[] splitProperty = property.Split('=');
            if (splitProperty.Length != 2)
            {
                throw new ArgumentException($"Incorrectly formatted property: {property}");
            }
            return new KeyValuePair<string, string>(splitProperty[0], splitProperty[1]);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Later calls do nothing once _disposed is set. The finalizer path with disposing
            // false releases nothing.
            if (disposing && !_disposed)
            {
                _executionCompletedEvent?.Dispose();
                _disposed = true;
            }
        }
    }
}
