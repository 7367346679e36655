/*
 * Runs a set of upgrades in the order they were added, skipping those named in a skip list. A
 * failure in one upgrade does not stop the rest. Each result is reported through a string logging
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.Upgrades
{
    public class Upgrader : IUpgrader
    {
        private readonly Action<string> _logger;
        private readonly List<IUpgrade> _upgrades = new List<IUpgrade>();

        public Upgrader(Action<string> logger)
        {
            _logger = logger;
        }

        public void Add(IUpgrade upgrade)
        {
            // Duplicates are found by runtime type, so two instances of one upgrade class are
            // rejected even if they hold different settings.
            if (_upgrades.Any(u => u.GetType() == upgrade.GetType()))
            {
                throw new ArgumentException("Cannot add duplicate upgrade '" + upgrade.GetType().Name + "'");
            }

            _upgrades.Add(upgrade);
        }

        public void Upgrade(List<string> toSkip)
        {
            _logger($"FOUND {_upgrades.Count} upgrades.");

            foreach (var upgrade in _upgrades)
            {
                var upgradeName = upgrade.GetType().Name;
                try
                {
                    // Names are compared case-insensitively with the upgrade's class name, so
                    // "myupgrade" skips MyUpgrade.
                    if (toSkip.Any(s => s.ToLowerInvariant() == upgradeName.ToLowerInvariant()))
                    {
                        _logger($"SKIPPED upgrade '{upgradeName}'.");
                        continue;
                    }
                    // Execute returns false when it ran but changed nothing, which adds the "(NO
                    // CHANGES MADE)" suffix.
                    var changed = upgrade.Execute() ? "" : " (NO CHANGES MADE)";
                    _logger($"COMPLETED upgrade '{upgradeName}'{changed}.");
                }
                catch (Exception ex)
                {
                    // Log errors and continue for remaining upgrades.
                    _logger($"FAILED upgrade '{upgradeName}' ({ex.Message}).");
                    // The hint names the skip argument for this upgrade's class name.
                    _logger($"FAILED upgrade support info: to skip this upgrade please run with command line arg 'skipUpgrades={upgradeName}'. To skip multiple upgrades use a comma separated list.");
                }
            }

            // The count is the total registered, including skipped and failed upgrades.
            _logger($"PROCESSED {_upgrades.Count} upgrades.");
        }
    }
}
