/*
 * Loads the Global Blue plugin assembly from the test output folder and checks which commands and
 * document hooks the host finds, first as is and then with XDLicence.IsGC set. That flag is static
 * and is flipped mid-test, so the assembly attribute turns off parallel test runs to keep other
 * tests from seeing it.
 */
using System;
using System.IO;
using System.Linq;
using RalnoRa.Library;
using RalnoRa.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalnoRa.TaxFree.Tests
{
    public class PluginLoadingTests
    {
        /// <summary>
        /// Each call builds a new loader, so the second load reads the flag as it is set at that
        /// moment.
        /// </summary>
        internal static PluginLoader Load() => PluginLoader.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalnoRa.TaxFree.GlobalBlue.dll"));

        [Fact]
        public void HostFindsTheCommandsAndTheHookAndHidesTheTillCommandsInTheBackOffice()
        {
            var plugin = Load();
            Assert.Equal(new[] { "GB_SETTINGS", "GB_READ_PASSPORT", "GB_SMART_SEARCH", "GB_REPRINT", "GB_DELETE_TAXFREE" }, plugin.Commands.Select(x => x.CommandKey));
            Assert.Single(plugin.DocumentHooks);
            Assert.Equal("pack://application:,,,/RalnoRa.TaxFree.GlobalBlue;component/Resources/GlobalBlue.png", plugin.Commands[0].Icon16.OriginalString);

            // With IsGC set, only the settings and reprint commands stay listed; the finally block
            // clears the flag again even if the assertion fails.
            XDLicence.IsGC = true;
            try
            {
                Assert.Equal(new[] { "GB_SETTINGS", "GB_REPRINT" }, Load().Commands.Select(x => x.CommandKey));
            }
            finally
            {
                XDLicence.IsGC = false;
            }
        }
    }
}
