// Stand-in for NI TestStand's engine and interop assemblies, which these machines lack.
// On a TestStand station the real interop assemblies replace this project.
using System;

namespace NationalInstruments.TestStand.Utility
{
    public static class TSHelper
    {
        public static void DoSynchronousGCForCOMObjectDestruction()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
