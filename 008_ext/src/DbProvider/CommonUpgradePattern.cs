/*
 * Base for versioned database upgrades. A subclass supplies the table of upgrade actions keyed by
 * version, a verification step, and a way to read and write the stored version. Upgrade verifies
 * first and then reads the current version. If that version is below the highest key, it applies
 * each later version in ascending order inside one QueryEx call on the context's transaction,
 * writing the version after each step.
 */
using System;
using System.Linq;
using NLog;

namespace DbProvider {
    public abstract class CommonUpgradePattern
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        protected abstract UpgradeArray Upgrades { get; }

        protected abstract void VerifyDatabase(UpgradeContext uc);
        protected abstract int GetDbVersion(PSql p);
        protected abstract void SetDbVersion(PSql p, int v);

        public void Upgrade(UpgradeContext uc)
        {
            VerifyDatabase(uc);
            UpgradeDatabase(uc);
        }

        void UpgradeDatabase(UpgradeContext uc)
        {
            var cf = uc.Connection.Config;
            var top_ver = Upgrades.Max(x => x.Key);

            var db_version = uc.Connection.QueryEx(uc.Transaction, GetDbVersion);

            if (db_version >= top_ver)
            {
                log.Info("DB {0} is up to date", cf.PrintableDbName);
                return;
            }

            uc.Connection.QueryEx(uc.Transaction, psql =>
            {
                // For example, with a stored version of 3 and a top version of 5, the actions for
                // 4 run and 4 is written, then the same happens for 5.
                while (db_version < top_ver) {
                    var next_ver = db_version + 1;

                    Action<UpgradeContext>[] actions;
                    // A version with no entry is logged and skipped without being written. The
                    // next applied step writes the higher number, and the top version always has
                    // an entry because it is the highest key.
                    if (!Upgrades.Value.TryGetValue(next_ver, out actions)) {
                        log.Info("DB {0} missing upgrade for version {1}", cf.PrintableDbName, next_ver);
                        db_version = next_ver;
                        continue;
                    }

                    log.Info("DB {0} Upgrade: {1} -> {2}", cf.PrintableDbName, db_version, next_ver);

                    foreach (var action in actions)
                        action(uc);
                    // The version is written only after all actions for that step have run.
                    SetDbVersion(psql, next_ver);
                    db_version = next_ver;
                }
            });
        }
    }
}
