// Stand-in for Burn's host process: it does Burn's part in starting a bootstrapper application
// and no more. Usage: BurnStandIn.exe <installer file> <machine folder>
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Directory.CreateDirectory(args[1]);
            var Variables = new Dictionary<string, string>
            {
                { "WixBundleOriginalSource", Path.GetFullPath(args[0]) },
                { "WixBundleLog", Path.Combine(Path.GetTempPath(), "BurnStandIn_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log") },
                { "WixBundleVersion", "1.0.0.0" },
                { "DESKTOPSHORTCUTCHECKED", "1" },
                { "STARTMENUSHORTCUTCHECKED", "1" }
            };
            var Engine = new BurnEngine(AppDomain.CurrentDomain.BaseDirectory, args[1], Variables);
            var Command = new Command();
            // The factory reads the wix.bootstrapper section of this program's config, which is
            // src/BootstrapperCore.config, and creates the application that it names.
            Engine.Application = new BootstrapperApplicationFactory().Create(Engine, ref Command);
            Console.WriteLine("Created " + Engine.Application.GetType().FullName + "; bundle log: " + Variables["WixBundleLog"]);
            Engine.Application.OnStartup();
            Engine.Quitted.WaitOne();
            return Engine.ExitCode;
        }
    }
}
