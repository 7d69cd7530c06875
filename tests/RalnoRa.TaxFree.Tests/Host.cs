using System;
using System.IO;
using System.Linq;
using RalnoRa.Data;
using RalnoRa.Framework;
using RalnoRa.Library;

namespace RalnoRa.TaxFree.Tests
{
    /// <summary>The host stand-in with the plug-in loaded, and its console answered by the test.</summary>
    static class Host
    {
        internal const string ApiUrl = "http://127.0.0.1:5180/service/api";
        internal const string WebUrl = "http://127.0.0.1:5180/ui";

        internal static readonly PluginLoader Plugin = PluginLoadingTests.Load();

        /// <summary>Runs an action with the given console answers and returns what it wrote.</summary>
        internal static string Answer(Action action, params string[] answers)
        {
            var output = new StringWriter();
            var (stdin, stdout) = (Console.In, Console.Out);
            Console.SetIn(new StringReader(string.Join("\n", answers) + "\n"));
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetIn(stdin); Console.SetOut(stdout); }
            return output.ToString();
        }

        internal static string Run(string commandKey, params string[] answers) =>
            Answer(() => Plugin.Commands.Single(x => x.CommandKey == commandKey).ExecuteCommand.Execute(new CommandParameter(commandKey)), answers);

        /// <summary>Forgets the stored settings and printer.</summary>
        internal static void ClearSettings() => Db.CurrentDatabase.ExecuteCommand("DELETE FROM HostSettings");

        /// <summary>Stores the stand-in service's account and the PDF printer through the settings command.</summary>
        internal static string Configure(string password = "demo-2026", string printer = "PDF")
        {
            ClearSettings();
            return Run("GB_SETTINGS", "loja.demo", password, ApiUrl, WebUrl, "1001", "1", printer);
        }
    }
}
