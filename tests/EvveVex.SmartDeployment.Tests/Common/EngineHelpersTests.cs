/*
 * Checks the Machine helpers for the local name and ping, and when the strict network validation
 * flag is on.
 */
using System;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Helpers;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Common
{
    public class EngineHelpersTests
    {
        [Fact]
        public void FullyQualifiedNameStartsWithTheComputerName()
        {
            // Only the first label of the fully qualified name is compared with the machine name,
            // ignoring case.
            Assert.Equal(Environment.MachineName, Machine.FQDN.Split('.')[0], StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void LoopbackAnswersPing()
        {
            Assert.True(Machine.CanPing("127.0.0.1"));
            // A blank host gives false rather than throwing.
            Assert.False(Machine.CanPing(" "));
        }

        [Fact]
        public void StrictNetworkValidationIsOnlyOnWhenAsked()
        {
            // The variable is process-wide, so its value is saved and restored in finally to leave
            // other tests unaffected.
            var saved = Environment.GetEnvironmentVariable(WizardFlags.StrictNetworkValidationVariable);
            try
            {
                Environment.SetEnvironmentVariable(WizardFlags.StrictNetworkValidationVariable, null);
                Assert.False(WizardFlags.StrictNetworkValidationEnabled());
                Environment.SetEnvironmentVariable(WizardFlags.StrictNetworkValidationVariable, "True");
                Assert.True(WizardFlags.StrictNetworkValidationEnabled());
                // 'True' turns the flag on, '0' does not, and an unset variable leaves it off.
                Environment.SetEnvironmentVariable(WizardFlags.StrictNetworkValidationVariable, "0");
                Assert.False(WizardFlags.StrictNetworkValidationEnabled());
            }
            finally
            {
                Environment.SetEnvironmentVariable(WizardFlags.StrictNetworkValidationVariable, saved);
            }
        }
    }
}
