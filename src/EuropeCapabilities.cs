/*
 * Runs the core and r3 checks once, each in its own try block, and keeps a pass/fail flag, the
 * exception message and a report entry for each. Features built on r3 report as enabled only when
 * both checks passed, while CoreLanes depends on core alone.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace StrongholdEuropeDE.Runtime
{
    /// <summary>
    /// Captures optional subsystem availability without allowing an optional
    /// lane to disable core audio or localization.
    /// </summary>
    internal sealed class EuropeCapabilities
    {
        /// <summary>
        /// Report fields in probe order, each a key=value string.
        /// </summary>
        private readonly List<string> _report;

        private EuropeCapabilities(bool core, string coreFailure, bool r3, string r3Failure,
            List<string> report)
        {
            Core = core;
            CoreFailure = coreFailure;
            R3 = r3;
            R3Failure = r3Failure;
            _report = report;
        }

        internal bool Core { get; }
        internal string CoreFailure { get; }
        internal bool R3 { get; }
        internal string R3Failure { get; }

        internal bool FarmPlacement { get { return Core && R3; } }
        internal bool WorkerMilitia { get { return Core && R3; } }
        internal bool DockPlacement { get { return Core && R3; } }
        internal bool CoreLanes { get { return Core; } }

        /// <summary>
        /// Joins the fields after a fixed prefix; with both probes passing it reads
        /// SEDE_RUNTIME_V1|event=capabilities|core=ok|r3=ok|farm_placement=ok|worker_militia=ok.
        /// </summary>
        internal string Report
        {
            get
            {
                StringBuilder result = new StringBuilder("SEDE_RUNTIME_V1|event=capabilities");
                foreach (string field in _report)
                    result.Append('|').Append(field);
                return result.ToString();
            }
        }

        internal static EuropeCapabilities Probe()
        {
            List<string> report = new List<string>();
            string coreFailure = null;
            bool core;
            try
            {
                RuntimeBuildGuard.VerifyCore();
                core = true;
                report.Add("core=ok");
            }
            catch (Exception error)
            {
                // Any exception counts as a failure; only its message is kept, not the exception
                // object.
                core = false;
                coreFailure = error.Message;
                report.Add("core=failed");
            }

            // The r3 probe still runs after a core failure, so its result is recorded
            // independently.
            string r3Failure = null;
            bool r3;
            try
            {
                RuntimeBuildGuard.VerifyOptional("r3");
                r3 = true;
                report.Add("r3=ok");
            }
            catch (Exception error)
            {
                r3 = false;
                r3Failure = error.Message;
                report.Add("r3=failed");
            }

            report.Add(core && r3 ? "farm_placement=ok" : "farm_placement=disabled");
            report.Add(core && r3 ? "worker_militia=ok" : "worker_militia=disabled");

            return new EuropeCapabilities(core, coreFailure, r3, r3Failure, report);
        }
    }
}
