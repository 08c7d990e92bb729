using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Com.JalreNix.Tests
{
    internal static class TestEnv
    {
        /// <summary>The stand-ins of stubs/ keep their state under a temp folder for the test run.</summary>
        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("JALRENIX_STUBS_HOME", Directory.CreateTempSubdirectory("jnstubs").FullName);
            // The Graph stand-in (stubs/GraphServer, default address 127.0.0.1:5380) takes the token of its directory file.
            Environment.SetEnvironmentVariable("JALRENIX_AAD_TOKEN", "local-aad-token");
            // The model's schemata are finished once, before tests of several classes use them at the same time.
            Com.JalreNix.Base.ModelData.Generated.Register();
        }
    }
}
