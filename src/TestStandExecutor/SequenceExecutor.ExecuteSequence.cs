/*
 * Runs one sequence file under a process model and reports the outcome as an error tuple, where
 * null means success. FindSequence first resolves both names to paths, and then the engine loads
 * both files. The command-line parameters are written into the MainSequence locals before an
 * execution starts at the given entry point. The method then blocks on _executionCompletedEvent
 * for at most ExecutionTimeoutMilliseconds while HandleUIMessage is subscribed to the engine's UI
 * messages. Once loading has begun, the finally block removes the subscription and releases the
 * loaded files on every exit, including the parameter-error and timeout returns.
 */
using System;
using System.Runtime.InteropServices;
using NationalInstruments.TestStand.Interop.API;
using Type = System.Type;

namespace NationalInstruments.Skyline.TestStandExecutor
{
    internal partial class SequenceExecutor
    {
        public TestStandErrorTuple ExecuteSequence(string sequenceFileName, string processModelName, string entryPoint)
        {
            // A lookup failure is returned as it is, before the engine is touched, so there is
            // nothing to release yet.
            TestStandErrorTuple findErrorTuple = FindSequence(sequenceFileName, out string sequenceFilePath);
            if (findErrorTuple != null)
            {
                return findErrorTuple;
            }

            findErrorTuple = FindSequence(processModelName, out string processModelPath);
            if (findErrorTuple != null)
            {
                return findErrorTuple;
            }

            Engine engine = _environment.ApplicationManager.GetEngine();
            // Both files stay null until they load, so the finally block releases only files that
            // were actually opened; if the model fails to load, only the sequence file is
            // released.
            SequenceFile sequenceFile = null;
            SequenceFile modelFile = null;
            try
            {
                sequenceFile = engine.GetSequenceFileEx(sequenceFilePath, 0, TypeConflictHandlerTypes.ConflictHandler_Error);
                modelFile = engine.GetSequenceFileEx(processModelPath, 0, TypeConflictHandlerTypes.ConflictHandler_Error);
                // Parameters always go into the locals of MainSequence, whatever entry point is
                // run below.
                Sequence mainSequence = sequenceFile.GetSequenceByName("MainSequence");
                try
                {
                    new PropertyObjectBuilder(_environment, _options).Build(mainSequence.Locals, ParseParameters(_options.Parameters));
                }
                catch (ArgumentException argumentException)
                {
                    // A malformed parameter ends here with Failure before any execution is
                    // created; the finally block still releases both files.
                    return new TestStandErrorTuple(TestStandExecutorConstants.StatusCodes.Failure, argumentException.Message);
                }

                // With polling off, the engine delivers UI messages through UIMessageEvent rather
                // than a queue that has to be polled.
                engine.UIMessagePollingEnabled = false;
                engine.UIMessageEvent += HandleUIMessage;
                // The execution is created suspended so that _executionId is stored before it can
                // run and post messages; it is resumed only after that.
                Execution execution = engine.NewExecution(sequenceFile, entryPoint, modelFile, false, (int)ExecutionTypeMask.ExecTypeMask_InitiallySuspended, Type.Missing, Type.Missing, Type.Missing);
                _executionId = execution.Id;
                execution.Resume();
                bool completed = _executionCompletedEvent.WaitOne(ExecutionTimeoutMilliseconds);
                // The execution object is released whether or not it finished within the timeout.
                TestStandEnvironment.ReleaseComResource(execution);
                if (!completed)
                {
                    return new TestStandErrorTuple(TestStandExecutorConstants.StatusCodes.Failure, $"Execution of {sequenceFileName} timed out after {ExecutionTimeoutMilliseconds} ms");
                }
            }
            catch (COMException comException)
            {
                // A COM error raised while loading, looking up the sequence or starting the
                // execution becomes a tuple built from the exception.
                return new TestStandErrorTuple(comException);
            }
            finally
            {
                engine.UIMessageEvent -= HandleUIMessage;
                if (sequenceFile != null)
                {
                    TestStandEnvironment.ReleaseSequenceFileFromEngine(engine, sequenceFile);
                }

                if (modelFile != null)
                {
                    TestStandEnvironment.ReleaseSequenceFileFromEngine(engine, modelFile);
                }
            }

            return null;
        }
    }
}
