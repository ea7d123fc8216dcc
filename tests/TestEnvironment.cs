using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rensator.ORF.TransportAgents.Tests
{
    // Every test class derives from this, so that before any test runs Mono's machine registry is
    // a folder of the test run's own, never the machine's.
    public abstract class TestEnvironment
    {
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "rensator-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }
    }
}
