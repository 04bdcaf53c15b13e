// Stand-in for NI TestStand's engine and interop assemblies, which these machines lack.
// On a TestStand station the real interop assemblies replace this project.
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.Interop.UI
{
    public interface IApplicationMgr
    {
        Engine GetEngine();
    }

    public class ApplicationMgrClass : IApplicationMgr
    {
        private readonly Engine _engine = new Engine();

        public Engine GetEngine()
        {
            return _engine;
        }
    }
}
