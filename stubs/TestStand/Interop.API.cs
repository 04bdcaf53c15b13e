// Stand-in for NI TestStand's engine and interop assemblies, which these machines lack.
// On a TestStand station the real interop assemblies replace this project. It holds only the
// members that TestStandExecutor calls: files are found and users logged in for real, while a
// sequence file is only checked to exist, and an execution posts its start and end and ends.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum TypeConflictHandlerTypes
    {
        ConflictHandler_Error,
        ConflictHandler_Prompt
    }

    public enum TestStandPaths
    {
        TestStandPath_Components,
        TestStandPath_Public,
        TestStandPath_Private
    }

    public enum FindFilePromptOptions
    {
        FindFile_PromptDisable
    }

    public enum FindFileSearchListOptions
    {
        FindFile_AddDirToSrchList_No
    }

    public enum PropertyValueTypes
    {
        PropValType_Container
    }

    public enum PropertyOptions
    {
        PropOption_InsertIfMissing = 1
    }

    public enum ReleaseSeqFileOptions
    {
        ReleaseSeqFile_UnloadFile = 1
    }

    public enum ExecutionTypeMask
    {
        ExecTypeMask_Normal = 0,
        ExecTypeMask_InitiallySuspended = 1
    }

    public enum UIMessageCodes
    {
        UIMsg_StartExecution,
        UIMsg_EndExecution,
        UIMsg_Error
    }

    public delegate void _EngineEvents_UIMessageEventEventHandler(UIMessage uiMsg);

    public interface IEngine
    {
        string VersionString { get; }

        SearchDirectories SearchDirectories { get; }

        UsersFile UsersFile { get; }

        User CurrentUser { get; set; }

        void LoadTypePaletteFilesEx(TypeConflictHandlerTypes typeConflictHandler, int options);

        void UnloadTypePaletteFiles();

        void UnloadAllModules();

        void ShutDown(bool final);

        string GetTestStandPath(TestStandPaths testStandPath);

        User NewUser(object userGroupName);

        PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeNameParam, int options);

        Execution CallFrontEndCallbackEx(string callbackName, PropertyObject callbackParam, TypeConflictHandlerTypes typeConflictHandler, int options);

        bool ReleaseSequenceFileEx(SequenceFile sequenceFileToRelease, int options);
    }

    public class Engine : IEngine
    {
        private readonly string _testStandFolder;
        private readonly List<Execution> _executions = new List<Execution>();
        private int _lastExecutionId;

        /// <summary>
        /// Unlike TestStand's engine, this one creates its folder from the TestStand variable or
        /// beside the assembly, writes empty placeholder model files under Components, and adds
        /// Components as a recursive search directory.
        /// </summary>
        internal Engine()
        {
            _testStandFolder = Environment.GetEnvironmentVariable("TestStand")
                ?? Path.Combine(Path.GetDirectoryName(typeof(Engine).Assembly.Location), "TestStand");
            string components = GetTestStandPath(TestStandPaths.TestStandPath_Components);
            string models = Directory.CreateDirectory(Path.Combine(components, "Models", "TestStandModels")).FullName;
            foreach (string model in new[] { "SequentialModel.seq", "BatchModel.seq", "ParallelModel.seq" })
            {
                // Creates the empty placeholder when missing and leaves an existing model as it is.
                File.AppendAllText(Path.Combine(models, model), string.Empty);
            }

            SearchDirectories.Insert(components, -1, true, string.Empty, false, false);
        }

        public event _EngineEvents_UIMessageEventEventHandler UIMessageEvent;

        /// <summary>
        /// Returns a fixed string, not the installed engine's version.
        /// </summary>
        public string VersionString { get; } = "stand-in";

        public SearchDirectories SearchDirectories { get; } = new SearchDirectories();

        public UsersFile UsersFile { get; } = new UsersFile();

        public User CurrentUser { get; set; }

        public bool UIMessagePollingEnabled { get; set; }

        /// <summary>
        /// Does nothing, while TestStand loads the station's type palette files here.
        /// </summary>
        public void LoadTypePaletteFilesEx(TypeConflictHandlerTypes typeConflictHandler, int options)
        {
        }

        public void UnloadTypePaletteFiles()
        {
        }

        public void UnloadAllModules()
        {
        }

        /// <summary>
        /// Only waits for executions that were started, whereas TestStand's engine shuts itself
        /// down here.
        /// </summary>
        public void ShutDown(bool final)
        {
            foreach (Execution execution in _executions)
            {
                execution.WaitForEndIfStarted();
            }
        }

        public string GetTestStandPath(TestStandPaths testStandPath)
        {
            string subfolder = testStandPath.ToString().Replace("TestStandPath_", string.Empty);
            return Directory.CreateDirectory(Path.GetFullPath(Path.Combine(_testStandFolder, subfolder))).FullName;
        }

        public bool FindFile(string fileToFind, out string absolutePath, out bool userCancelled, FindFilePromptOptions promptOption, FindFileSearchListOptions srchListOption, bool isCommand, object currentSequenceFile)
        {
            userCancelled = false;
            absolutePath = null;
            if (Path.IsPathRooted(fileToFind) && File.Exists(fileToFind))
            {
                absolutePath = fileToFind;
                return true;
            }

            foreach (SearchDirectory searchDirectory in SearchDirectories)
            {
                if (searchDirectory.Disabled || !Directory.Exists(searchDirectory.Path))
                {
                    continue;
                }

                IEnumerable<string> directories = new[] { searchDirectory.Path };
                if (searchDirectory.SearchSubdirectories)
                {
                    directories = directories.Concat(Directory.EnumerateDirectories(searchDirectory.Path, "*", SearchOption.AllDirectories));
                }

                absolutePath = directories.Select(directory => Path.Combine(directory, fileToFind)).Where(File.Exists).Select(Path.GetFullPath).FirstOrDefault();
                if (absolutePath != null)
                {
                    return true;
                }
            }

            return false;
        }

        public User NewUser(object userGroupName)
        {
            return new User();
        }

        public PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeNameParam, int options)
        {
            return new PropertyObject();
        }

        /// <summary>
        /// Accepts only LoginLogout and shows no login dialog; when logoutOnly is false it leaves
        /// CurrentUser unchanged, whereas TestStand runs the station's front-end callback sequence.
        /// </summary>
        public Execution CallFrontEndCallbackEx(string callbackName, PropertyObject callbackParam, TypeConflictHandlerTypes typeConflictHandler, int options)
        {
            if (callbackName != "LoginLogout")
            {
                throw new COMException("Front-end callback not found: " + callbackName);
            }

            if ((bool)callbackParam.GetVal("logoutOnly"))
            {
                CurrentUser = null;
            }

            Execution execution = new Execution(++_lastExecutionId, _ => { });
            execution.Resume();
            execution.WaitForEndEx(-1, false, null, null);
            return execution;
        }

        /// <summary>
        /// Only checks that the file exists and returns an empty file that holds just MainSequence,
        /// whereas TestStand loads and parses the file.
        /// </summary>
        public SequenceFile GetSequenceFileEx(string seqFilePath, int getSeqFileFlags, TypeConflictHandlerTypes typeConflictHandler)
        {
            if (!File.Exists(seqFilePath))
            {
                throw new COMException("File not found: " + seqFilePath);
            }

            return new SequenceFile();
        }

        /// <summary>
        /// Releases nothing and always reports true.
        /// </summary>
        public bool ReleaseSequenceFileEx(SequenceFile sequenceFileToRelease, int options)
        {
            return true;
        }

        /// <summary>
        /// Ignores the entry point, model and arguments and runs no steps: the execution only posts
        /// StartExecution and then EndExecution on its own task, whereas TestStand runs the process
        /// model's entry point.
        /// </summary>
        public Execution NewExecution(SequenceFile sequenceFileParam, string sequenceNameParam, SequenceFile processModelParam, bool breakAtFirstStep, int executionTypeMaskParam, object sequenceArgsParam, object editArgsParam, object InteractiveArgsParam)
        {
            Execution execution = new Execution(++_lastExecutionId, PostStartAndEnd);
            _executions.Add(execution);
            if ((executionTypeMaskParam & (int)ExecutionTypeMask.ExecTypeMask_InitiallySuspended) == 0)
            {
                execution.Resume();
            }

            return execution;
        }

        private void PostStartAndEnd(Execution execution)
        {
            UIMessageEvent?.Invoke(new UIMessage(UIMessageCodes.UIMsg_StartExecution, execution));
            UIMessageEvent?.Invoke(new UIMessage(UIMessageCodes.UIMsg_EndExecution, execution));
        }
    }

    public class Execution
    {
        private readonly Task _task;

        internal Execution(int id, Action<Execution> run)
        {
            Id = id;
            ErrorObject.SetValString("Msg", (int)PropertyOptions.PropOption_InsertIfMissing, string.Empty);
            _task = new Task(() => run(this), TaskCreationOptions.LongRunning);
        }

        public int Id { get; }

        public PropertyObject ErrorObject { get; } = new PropertyObject();

        public void Resume()
        {
            _task.Start();
        }

        public bool WaitForEndEx(int millisecondTimeout, bool processWindowsMsgs, object stepToStopOn, object callingExecution)
        {
            return _task.Wait(millisecondTimeout);
        }

        internal void WaitForEndIfStarted()
        {
            if (_task.Status != TaskStatus.Created)
            {
                _task.Wait();
            }
        }
    }

    public class UIMessage
    {
        internal UIMessage(UIMessageCodes uiMessageCode, Execution execution)
        {
            Event = uiMessageCode;
            Execution = execution;
        }

        public UIMessageCodes Event { get; }

        public Execution Execution { get; }

        // Messages are posted to the handlers synchronously, so there is nothing left to release.
        public void Acknowledge()
        {
        }
    }

    public class PropertyObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public string Name { get; set; }

        internal List<PropertyObject> Elements { get; } = new List<PropertyObject>();

        public int GetNumElements()
        {
            return Elements.Count;
        }

        public PropertyObject GetPropertyObjectByOffset(int arrayOffset, int options)
        {
            return Elements[arrayOffset];
        }

        public void SetValString(string lookupString, int options, string newValue)
        {
            SetVal(lookupString, options, newValue);
        }

        public void SetValBoolean(string lookupString, int options, bool newValue)
        {
            SetVal(lookupString, options, newValue);
        }

        public string GetValString(string lookupString, int options)
        {
            return (string)GetVal(lookupString);
        }

        internal object GetVal(string lookupString)
        {
            if (!_values.TryGetValue(lookupString, out object value))
            {
                throw new COMException("Unknown property: " + lookupString);
            }

            return value;
        }

        private void SetVal(string lookupString, int options, object newValue)
        {
            if (!_values.ContainsKey(lookupString) && (options & (int)PropertyOptions.PropOption_InsertIfMissing) == 0)
            {
                throw new COMException("Unknown property: " + lookupString);
            }

            _values[lookupString] = newValue;
        }
    }

    public class User : PropertyObject
    {
        public string LoginName
        {
            get
            {
                return Name;
            }
            set
            {
                Name = value;
            }
        }

        public string Password { get; set; }
    }

    public class UsersFile
    {
        internal UsersFile()
        {
            UserList.Elements.Add(new User { LoginName = "administrator", Password = string.Empty });
        }

        public PropertyObject UserList { get; } = new PropertyObject();
    }

    public class SearchDirectory
    {
        public string Path { get; set; }

        public bool SearchSubdirectories { get; set; }

        public bool Disabled { get; set; }
    }

    public class SearchDirectories : IEnumerable
    {
        private readonly List<SearchDirectory> _directories = new List<SearchDirectory>();

        /// <summary>
        /// Ignores the extension filter and the exclude flag, which TestStand applies when it
        /// searches.
        /// </summary>
        public void Insert(string path, int index, bool searchSubDirs, string fileExtRestrict, bool exclude, bool disabled)
        {
            SearchDirectory searchDirectory = new SearchDirectory { Path = path, SearchSubdirectories = searchSubDirs, Disabled = disabled };
            _directories.Insert(index == -1 ? _directories.Count : index, searchDirectory);
        }

        public IEnumerator GetEnumerator()
        {
            return _directories.GetEnumerator();
        }
    }

    public class SequenceFile
    {
        private readonly Sequence _mainSequence = new Sequence();

        public Sequence GetSequenceByName(string sequenceName)
        {
            if (sequenceName != "MainSequence")
            {
                throw new COMException("Sequence not found: " + sequenceName);
            }

            return _mainSequence;
        }
    }

    public class Sequence
    {
        public PropertyObject Locals { get; } = new PropertyObject();
    }
}
