/*
 * Exercises CyteZoRuntime's linked update path with plans built by Plan: a shell-only plan that
 * names a shell version and build plus a runtime at 1.0.0. ApplyLinkedUpdatePlan must refuse a bad
 * plan id with exit code 1 and write no result. AssumeLinkedUpdateOwnership, given a 32-hex id,
 * writes its outcome to linked-update-shell-result.json in the run directory. The tests read that
 * file back for phase, failure class and detail.
 */
using System.IO;
using CyteZo.Tray;
using Xunit;

namespace CyteZo.Tests
{
    // The owner tray's checks before it commits a linked update plan.
    public class LinkedUpdateTests
    {
        /// <summary>
        /// 32 lowercase hex digits, the form a valid plan id takes here.
        /// </summary>
        private const string PlanId = "0123456789abcdef0123456789abcdef";

        /// <summary>
        /// buildNumber is written as a bare JSON number, and the runtime component carries no build
        /// number.
        /// </summary>
        internal static string Plan(string planId, string shellVersion, long buildNumber)
        {
            return "{\"planId\":\"" + planId + "\",\"kind\":\"shell-only\",\"components\":[" +
                "{\"component\":\"shell\",\"version\":\"" + shellVersion + "\",\"buildNumber\":" + buildNumber + "}," +
                "{\"component\":\"runtime\",\"version\":\"1.0.0\"}]}";
        }

        [Fact]
        public void ABadPlanIdIsRefusedBeforeAnOwnerTrayStarts()
        {
            using (var install = new TestInstall())
            {
                string plan = Path.Combine(install.Root, "plan.json");
                File.WriteAllText(plan, Plan("not-a-plan-id", "1.0.0", 1));
                Assert.Equal(1, install.Runtime().ApplyLinkedUpdatePlan(plan));
                Assert.Contains("linked update plan id is invalid", install.TrayLog);
                // The missing result file shows the refusal came before any owner took the plan.
                Assert.False(File.Exists(Path.Combine(install.RunDir, "linked-update-shell-result.json")));
            }
        }

        [Theory]
        [InlineData("9.9.9", 1, "running shell version does not match the plan target")]
        [InlineData("1.0.0", 2, "running shell build does not match the plan target")]
        public void AShellThatIsNotThePlanTargetFailsThePlan(string version, long build, string detail)
        {
            using (var install = new TestInstall())
            {
                string result = AssumeOwnership(install, Plan(PlanId, version, build));
                Assert.Contains("\"phase\":\"failed\"", result);
                Assert.Contains("\"class\":\"plan-incompatible\"", result);
                Assert.Contains(detail, result);
            }
        }

        [Fact]
        public void AnUnhealthyRuntimeFailsThePlan()
        {
            using (var install = new TestInstall())
            {
                // TestInstall.Install is not called here, and the matching plan must fail at the
                // health check instead.
                string result = AssumeOwnership(install, Plan(PlanId, "1.0.0", 1));
                Assert.Contains("\"phase\":\"failed\"", result);
                Assert.Contains("\"class\":\"health-check-failed\"", result);
            }
        }

        private static string AssumeOwnership(TestInstall install, string planJson)
        {
            string plan = Path.Combine(install.Root, "plan.json");
            File.WriteAllText(plan, planJson);
            install.Runtime().AssumeLinkedUpdateOwnership(plan);
            return File.ReadAllText(Path.Combine(install.RunDir, "linked-update-shell-result.json"));
        }
    }
}
