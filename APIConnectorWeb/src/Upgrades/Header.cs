/*
 * Declares upgrade steps reporting success, and a runner that collects them and runs them,
 * skipping named ones.
 */
using System.Collections.Generic;

namespace APIConnectorWeb.Upgrades
{
    public interface IUpgrade
    {
        bool Execute();
    }

    public interface IUpgrader
    {
        void Add(IUpgrade upgrade);
        void Upgrade(List<string> toSkip);
    }
}
