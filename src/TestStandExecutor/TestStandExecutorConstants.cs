/*
 * Gathers the shared constants: search path folders, the listing blacklist, callback and property
 * names, process model file names and exit codes.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.TestStandExecutor
{
    internal static class TestStandExecutorConstants
    {
        internal static class Paths
        {
            public static readonly string PublicDocuments = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            /// <summary>
            /// This folder sits under the common Documents folder, and TestStandEnvironment adds it
            /// with its subdirectories to the engine search path.
            /// </summary>
            public static readonly string DeployedSequences = System.IO.Path.Combine(PublicDocuments, "TestSequences");
            /// <summary>
            /// These are folder names under TestStand's Public path whose files SequenceFinder
            /// excludes from listing.
            /// </summary>
            public static readonly List<string> TestStandPublicDirectoryBlacklist = new List<string>() { "AdapterSupport", "Components", "Examples", "Setup", "Tutorial", "UserInterfaces" };
        }

        internal static class Callbacks
        {
            public const string LoginLogout = "LoginLogout";
        }

        internal static class GroupNames
        {
            public const string Administrator = "Administrator";
            public const string Developer = "Developer";
            public const string Technician = "Technician";
            public const string Operator = "Operator";
        }

        internal static class PropertyNames
        {
            /// <summary>
            /// Set true in the callback data so LoginLogout only logs out.
            /// </summary>
            public const string LogoutOnly = "logoutOnly";
            public const string IsInitialLogin = "isInitialLogin";
        }

        internal static class Sequences
        {
            public const string ModelSupport = "ModelSupport.seq";
            /// <summary>
            /// Used as the process model when none is given on the command line.
            /// </summary>
            public const string SequentialModel = "SequentialModel.seq";
            public const string BatchModel = "BatchModel.seq";
            public const string ParallelModel = "ParallelModel.seq";
        }

        internal static class StatusCodes
        {
            /// <summary>
            /// Returned by Main as the process exit code.
            /// </summary>
            public const int Success = 0;
            public const int Failure = 1;
        }
    }
}
