using System;
using System.IO;
using FilteringServer;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rensator.ORF.TransportAgents.Tests
{
    // Every test class derives from this, so that before any test runs Mono's machine registry and
    // event log are folders of the test run's own, never the machine's, and the agent creates the
    // filtering server stand-in.
    public abstract class TestEnvironment
    {
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "rensator-tests-" + Guid.NewGuid().ToString("N"));
        protected static readonly string EventLogFolder = Path.Combine(Root, "eventlog");

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
            Environment.SetEnvironmentVariable("RENSATOR_SERVER_TYPE", typeof(EnterpriseService).AssemblyQualifiedName);

            // The agents read the runtime info once a process: here, that of a 2013 mailbox server.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\HubTransportRole").Close();
            Assert.True(AgentRuntimeInfo.Instance.IsExchange2013InstallationTypeAvailable);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\ExchangeServer");
        }

        // Runs the action with the server stand-in started on these rules; returns what it printed.
        protected static string WithServer(string rules, Action action)
        {
            string rulesPath = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".rules");
            Directory.CreateDirectory(Root);
            File.WriteAllText(rulesPath, rules);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            EnterpriseService.Start(rulesPath);
            try
            {
                action();
            }
            finally
            {
                EnterpriseService.Stop();
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // Runs the action with the agent creating a server of this type in place of the stand-in.
        protected static void WithServerType(Type serverType, Action action)
        {
            Environment.SetEnvironmentVariable("RENSATOR_SERVER_TYPE", serverType.AssemblyQualifiedName);
            try
            {
                action();
            }
            finally
            {
                Environment.SetEnvironmentVariable("RENSATOR_SERVER_TYPE", typeof(EnterpriseService).AssemblyQualifiedName);
            }
        }
    }
}
