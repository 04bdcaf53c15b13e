/*
 * Starts a TestStand application manager and engine, loads type palettes, adds the deployed
 * sequences folder and TestStand's public and private folders to the search path, and logs in a
 * user. Create is the only way to build an instance and reports failure through an out error
 * tuple. Other classes reach the engine through ApplicationManager. Dispose logs out, unloads,
 * shuts down the engine and forces a COM cleanup collection. The static helpers release COM
 * objects and sequence files.
 */
using System;
using System.Runtime.InteropServices;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.UI;
using NationalInstruments.TestStand.Utility;
using Type = System.Type;
using Engine = NationalInstruments.TestStand.Interop.API.Engine;

namespace NationalInstruments.Skyline.TestStandExecutor
{
    internal class TestStandEnvironment : IDisposable
    {
        private CommandLineOptions _options;
        private IApplicationMgr _applicationManager;
        private IEngine _engine;
        private bool _disposed;

        private TestStandEnvironment(CommandLineOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// A login failure returns null. A COM exception still returns the partly built environment
        /// with error set, so callers must check error before use.
        /// </summary>
        public static TestStandEnvironment Create(CommandLineOptions options, out TestStandErrorTuple error)
        {
            error = null;
            TestStandEnvironment environment = new TestStandEnvironment(options);
            try
            {                
                environment._applicationManager = new ApplicationMgrClass();
                // _engine is kept so Dispose can check whether an engine was ever obtained.
                environment._engine = environment._applicationManager.GetEngine();

                if (options.Verbose)
                {
                    Console.WriteLine("TestStand " + environment._engine.VersionString + " Runtime Engine Launched");
                }

                // Type palettes are loaded before the search path is changed and before login.
                environment._engine.LoadTypePaletteFilesEx(TypeConflictHandlerTypes.ConflictHandler_Prompt, 0);
                // The result of AddDirectoryToSearchPath is not checked, so Create continues even
                // if a path cannot be added.
                environment.AddDirectoryToSearchPath(TestStandExecutorConstants.Paths.DeployedSequences, true);
                environment.AddDirectoryToSearchPath(environment._engine.GetTestStandPath(TestStandPaths.TestStandPath_Public), true);
                environment.AddDirectoryToSearchPath(environment._engine.GetTestStandPath(TestStandPaths.TestStandPath_Private), true);

                TestStandErrorTuple loginError = environment.Login();
                if (loginError != null)
                {
                    error = loginError;
                    return null;
                }
            }
            catch (COMException comException)
            {
                error = new TestStandErrorTuple(comException);
            }

            return environment;
        }

        public IApplicationMgr ApplicationManager
        {
            get
            {
                return _applicationManager;
            }
        }

        /// <summary>
        /// FinalReleaseComObject drops every runtime-callable-wrapper reference at once. Objects
        /// that are not COM objects are passed straight to the forced collection.
        /// </summary>
        public static void ReleaseComResource(object resource)
        {
            if (Marshal.IsComObject(resource))
            {
                Marshal.FinalReleaseComObject(resource);
            }

            resource = null;
            TSHelper.DoSynchronousGCForCOMObjectDestruction();
        }

        /// <summary>
        /// The default option unloads the file from the engine.
        /// </summary>
        public static void ReleaseSequenceFileFromEngine(IEngine engine, SequenceFile sequence, int options = (int)ReleaseSeqFileOptions.ReleaseSeqFile_UnloadFile)
        {
            engine.ReleaseSequenceFileEx(sequence, options);
            // Call here ensures that the file is fully released only if nothing is holding internal reference before continuing
            TestStandEnvironment.ReleaseComResource(sequence);
        }
        
        /// <summary>
        /// Matches names ignoring case and returns the first match in offset order.
        /// </summary>
        private static bool ElementExistsInPropertyObjectArray(string name, PropertyObject array, out PropertyObject existingObject)
        {
            int size = array.GetNumElements();
            for (int i = 0; i < size; i++)
            {
                PropertyObject elementObject = array.GetPropertyObjectByOffset(i, 0);
                if (elementObject.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    existingObject = elementObject;
                    return true;
                }
            }
            existingObject = null;
            return false;
        }

        /// <summary>
        /// Reuses a user from the engine's users file when the name matches ignoring case.
        /// Otherwise it builds a user object with the given name and password and makes it current.
        /// </summary>
        private TestStandErrorTuple Login()
        {
            try
            {
                User user = GetTestStandUser(_options.Username);

                if (user == null)
                {
                    user = _engine.NewUser(null);
                    user.LoginName = _options.Username;
                    user.Password = _options.Password;
                }

                _engine.CurrentUser = user;

                if (_options.Verbose)
                {
                    // This prints for both existing and newly built users.
                    Console.WriteLine("Logged in as auto-generated user: " + _engine.CurrentUser.LoginName);
                }                
            }
            catch (COMException comException)
            {
                return new TestStandErrorTuple(comException);
            }

            return null;
        }

        /// <summary>
        /// Runs the LoginLogout front-end callback with logoutOnly set to true. It waits with
        /// timeout -1 for the execution to end before releasing it.
        /// </summary>
        private TestStandErrorTuple Logout()
        {
            try
            {
                PropertyObject callbackData = _engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, string.Empty, 0);
                callbackData.SetValBoolean(TestStandExecutorConstants.PropertyNames.LogoutOnly, (int)PropertyOptions.PropOption_InsertIfMissing, true);
                Execution execution = _engine.CallFrontEndCallbackEx(TestStandExecutorConstants.Callbacks.LoginLogout, callbackData, TypeConflictHandlerTypes.ConflictHandler_Prompt, 0);
                // A timeout of -1 means there is no time limit, so a callback that never ends
                // blocks Dispose.
                execution.WaitForEndEx(-1, true, Type.Missing, Type.Missing);
                ReleaseComResource(execution);
                ReleaseComResource(callbackData);
            }
            catch (COMException comException)
            {
                return new TestStandErrorTuple(comException);
            }

            return null;
        }

        private User GetTestStandUser(string username)
        {
            UsersFile usersFile = _engine.UsersFile;
            PropertyObject userList = usersFile.UserList;
            User user = null;
            // Ownership of the matched element passes to the caller. The list and users file are
            // released here.
            if (ElementExistsInPropertyObjectArray(username, userList, out PropertyObject existingPropertyObject))
            {
                user = (User)existingPropertyObject;
            }

            ReleaseComResource(userList);
            ReleaseComResource(usersFile);
            return user;
        }

        private TestStandErrorTuple AddDirectoryToSearchPath(string directory, bool addSubdirectories)
        {
            try
            {
                SearchDirectories searchDirectories = _engine.SearchDirectories;
                // The existence check uses the same subdirectory flag, so one path with a
                // different flag counts as absent.
                if (!IsSearchDirectory(directory, addSubdirectories))
                {
                    searchDirectories.Insert(directory, -1, true, "", false, false);
                }

                ReleaseComResource(searchDirectories);
            }
            catch (COMException comException)
            {
                return new TestStandErrorTuple(comException);
            }

            return null;
        }

        private bool IsSearchDirectory(string path, bool searchSubdirectories)
        {
            SearchDirectories searchDirectories = _engine.SearchDirectories;
            foreach (var item in searchDirectories)
            {
                var searchDirectory = (SearchDirectory)item;
                // The path comparison is ordinal, so paths that differ only in letter case are
                // treated as different.
                if (searchDirectory.Path.Equals(path, StringComparison.Ordinal) && searchDirectory.SearchSubdirectories.Equals(searchSubdirectories))
                {
                    return true;
                }
            }
            return false;
        }

        private static void ReportExecutionError(TestStandErrorTuple errorTuple)
        {
            Console.WriteLine("Sequence execution error.");
            Console.WriteLine("Error code: " + errorTuple.ErrorCode);
            Console.WriteLine("Error message: " + errorTuple.ErrorMessage);
        }

        protected virtual void Dispose(bool disposing)
        {
            // _engine stays null when ApplicationMgrClass construction failed, so nothing runs in
            // that case.
            if (disposing && !_disposed && _engine != null)
            {
                // Logout runs first because it needs a live engine. A logout error is printed but
                // does not stop shutdown.
                TestStandErrorTuple logoutError = Logout();
                if (logoutError != null)
                {
                    ReportExecutionError(logoutError);
                }
                _engine.UnloadTypePaletteFiles();
                _engine.UnloadAllModules();
                _engine.ShutDown(true);
                TSHelper.DoSynchronousGCForCOMObjectDestruction();
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
