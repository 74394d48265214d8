using System;
using System.Activities;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using SAPInterface;
using UBIK.Interface.Module.SAP.Activities;
using UBIK.Kernel;
using Xunit;

namespace UBIK.Interface.Module.SAP.Tests
{
    public class ActivityTests
    {
        [Fact]
        public void HostDiscoversTheModuleAndItsThreeActivities()
        {
            var exports = Program.Plugins().ToDictionary(e => (string)e.Metadata["Name"], e => e.Metadata);

            // The keys are sorted before comparing, so the order in which composition yields the
            // exports does not matter.
            Assert.Equal(new[] { "CreateSAPScope", "FormatLeadingZeros", "InvokeSAPMethod", "SAPInterface" }, exports.Keys.OrderBy(k => k));
            Assert.Equal(typeof(SAPInterfaceModule), exports["SAPInterface"]["Type"]);
            Assert.Equal(typeof(InvokeSAPMethod), exports["InvokeSAPMethod"]["Type"]);
            Assert.Equal("Creation of an SAP Scope", exports["CreateSAPScope"]["Description"]);
        }

        /// <summary>
        /// The cases expect zeros up to the given length ("4711" with 8 gives "00004711"), no
        /// change when the input already has that length, and a null Output for a null Input.
        /// </summary>
        [Theory]
        [InlineData("4711", 8, "00004711")]
        [InlineData("4711", 4, "4711")]
        [InlineData(null, 8, null)]
        public void FormatLeadingZerosPadsAnId(string input, int length, string output)
        {
            var outputs = WorkflowInvoker.Invoke((Activity)new FormatLeadingZeros
            {
                Input = new InArgument<string>(input),
                Length = new InArgument<int>(length)
            });

            Assert.Equal(output, outputs["Output"]);
        }

        [Fact]
        public void ScopeChangesAnEquipmentAndReadsItBackInOneSession()
        {
            InvokeSAPMethod read;
            // The name "4711" becomes the equipment number through the expression UBIKObject.Name.
            // The quotes in the description test Scope's doubling: Pump "P-1" is stored as "Pump
            // ""P-1""", which VB evaluates back to the original text.
            CreateSAPScope scope = Program.Scope("http://localhost/tests/session", "alice", "secret", "4711", "Pump \"P-1\"", out read);

            WorkflowInvoker.Invoke((Activity)scope);

            // ReadEquipment leaves out unknown numbers, so a single result shows that the change
            // was stored before the read ran.
            Equipment equipment = Assert.Single((Equipment[])read.OutArguments.Get(null)[typeof(Equipment[])]);
            Assert.Equal("4711", equipment.Number);
            Assert.Equal("Pump \"P-1\"", equipment.Description);
        }

        [Fact]
        public void InvokeSAPMethodOutsideAScopeIsRefused()
        {
            InvokeSAPMethod read = Program.Invoke("ReadEquipment", new InArgument<BaseClass>(new BaseClass()), "Numbers", new object[] { "\"4711\"" });

            // The missing scope is expected as InvalidWorkflowException, which the run throws
            // after metadata caching collects a validation error, so no logon is attempted.
            var ex = Assert.Throws<InvalidWorkflowException>(() => WorkflowInvoker.Invoke((Activity)read));
            Assert.Contains("Activity has to be embedded into a SAP Scope activity", ex.Message);
        }

        [Fact]
        public void RefusedLogonAbortsTheRunWithItsReason()
        {
            InvokeSAPMethod read;
            // An empty user name makes SAPSystem.Logon throw UnauthorizedAccessException, which
            // the test expects to arrive wrapped in a TargetInvocationException.
            CreateSAPScope scope = Program.Scope("http://localhost/tests/refused", "", "secret", "4711", "Pump", out read);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Console output is captured to find the "Abort Reason:" line written on abort, and
            // the finally block restores the console for later tests.
            Console.SetOut(output);
            try
            {
                var ex = Assert.Throws<TargetInvocationException>(() => WorkflowInvoker.Invoke((Activity)scope));
                Assert.IsType<UnauthorizedAccessException>(ex.InnerException);
                Assert.Contains("Abort Reason: " + ex.Message, output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
