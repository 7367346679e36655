/*
 * Reports progress as a maximum, a current value and a message, signals finish and exposes
 * cancellation.
 */
using System.Net.NetworkInformation;

namespace APIConnectorInterfaces.Interfaces
{
    public interface IProgress
    {
        void Set(int max, int current, string msg);
        void Finish();
        bool Cancelled { get; }
    }
}
