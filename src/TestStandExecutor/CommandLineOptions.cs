/*
 * Defines the login and verbosity switches shared by the execute, find and list verbs, which each
 * inherit them.
 */
using CommandLine;

namespace NationalInstruments.Skyline.TestStandExecutor
{
    internal class CommandLineOptions
    {
        /// <summary>
        /// Program fills this from the Windows user name when it is left empty.
        /// </summary>
        [Option('u', "username", HelpText = "Login username. If unspecified, will use the Windows username.")]
        public string Username { get; set; }

        [Option('p', "password", HelpText = "Login password to be used with login username.")]
        public string Password { get; set; }

        [Option('v', "verbose", Default = false, HelpText = "Print status information.")]
        public bool Verbose { get; set; }
    }
}
