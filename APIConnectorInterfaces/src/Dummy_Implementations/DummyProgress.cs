#if !LIGHTWEIGHT_DLL
using APIConnectorInterfaces.Interfaces;

namespace APIConnectorInterfaces.Implementations
{
    public class DummyProgress : IProgress
    {
        #region Test_Only

        internal bool Cancelled = false;

        #endregion Test_Only

        #region Progress interface

        void IProgress.Set(int max, int current, string msg)
        {
        }

        void IProgress.Finish()
        {
        }

        bool IProgress.Cancelled { get { return Cancelled; } }

        #endregion Progress interface
    }
}
#endif
