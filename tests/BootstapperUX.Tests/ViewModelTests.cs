/*
 * Drives the bootstrapper's view model against the file-backed engine, with a fresh pair of
 * temporary folders per test: the machine folder holds the install records the engine reads and
 * writes, and the log folder holds the bundle log. Each test may seed records through Installed,
 * then builds engine, application and view model through Start and calls Install, Uninstall or
 * Cancel. Since the engine calls back on the calling thread, the model has reached its final state
 * when the call returns, and the asserts fix the expected Operation, Stage and progress entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using BootstapperUX;
using BurnStandIn;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Xunit;

namespace BootstapperUX.Tests
{
    // One class, so that the tests, which share the dispatcher and the registry, run one at a time.
    public class ViewModelTests : IDisposable
    {
        private const string BundleVersion = "2.0.0.0";
        private static readonly string OutputFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// WixBundleOriginalSource is set to one of these two files, and the unsigned test expects
        /// the second to give OperationDescription.Unsigned.
        /// </summary>
        private static readonly string SignedInstaller = Path.Combine(OutputFolder, "BootstrapperCore.dll");
        private static readonly string UnsignedInstaller = Path.Combine(OutputFolder, "BootstapperUX.dll");

        private readonly string Machine = NewFolder();
        private readonly string LogFolder = NewFolder();
        private BrimeTo Bootstrapper;

        private static string NewFolder()
        {
            var Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Folder);
            return Folder;
        }

        public void Dispose()
        {
            // xUnit builds a new instance for each test and disposes it afterwards, so each test's
            // folders are removed recursively with all records and logs in them.
            Directory.Delete(Machine, true);
            Directory.Delete(LogFolder, true);
        }

        private string BundleLog
        {
            // The engine names each package log by dropping the last four characters, ".log", and
            // appending the package Id, so this gives base_Prerequisite.log beside it.
            get { return Path.Combine(LogFolder, "base.log"); }
        }

        /// <summary>Records on the machine a bundle version and the packages named.</summary>
        private void Installed(string Version, params string[] PackageIds)
        {
            if (Version != null) File.WriteAllText(Path.Combine(Machine, "bundle.version"), Version);
            foreach (var PackageId in PackageIds) File.WriteAllText(Path.Combine(Machine, PackageId + ".package"), "");
        }

        /// <summary>Starts the application as Burn and BrimeTo.Run do, less the window.</summary>
        private ViewModel Start(string Installer = null)
        {
            var Engine = new BurnEngine(OutputFolder, Machine, new Dictionary<string, string>
            {
                { "WixBundleOriginalSource", Installer ?? SignedInstaller },
                { "WixBundleLog", BundleLog },
                { "WixBundleVersion", BundleVersion },
                { "DESKTOPSHORTCUTCHECKED", "1" },
                { "STARTMENUSHORTCUTCHECKED", "1" }
            });
            var Command = new Command();
            Engine.Application = new BootstrapperApplicationFactory().Create(Engine, ref Command);
            Bootstrapper = (BrimeTo)Engine.Application;
            // Run is never called, so the dispatcher it would record is set by hand.
            BrimeTo.BootstrapperDispatcher = Dispatcher.CurrentDispatcher;
            return new ViewModel(Bootstrapper);
        }

        private static void AssertEntry(InstallProcess Entry, string Id, string Action, string Name, string Status)
        {
            Assert.Equal(new[] { Id, Action, Name, Status }, new[] { Entry.Id, Entry.Action, Entry.Name, Entry.Status });
        }

        [Fact]
        public void DetectOnAnEmptyMachineOffersInstall()
        {
            // The test expects constructing the ViewModel to have run detection already, with
            // Detect as the first entry.
            var Model = Start();

            Assert.Equal(ViewModel.OperationDescription.Install, Model.Operation);
            Assert.Equal("Detect", Model.Processes[0].Id);
        }

        [Fact]
        public void InstallInstallsEveryPackageIntoTheChosenFolder()
        {
            var Model = Start();
            var InstallFolder = Path.Combine(Machine, "Writer");
            Model.InstallPath = InstallFolder;

            Model.Install();

            Assert.Equal(ViewModel.StageDescription.Completed, Model.Stage);
            Assert.Equal(4, Model.Processes.Count);
            AssertEntry(Model.Processes[0], "Detect", null, null, "done");
            // A Cache entry appears because the engine caches only when some package is to be
            // installed; the uninstall test has no such entry, which is why it expects three.
            AssertEntry(Model.Processes[1], "Cache", null, null, "done");
            AssertEntry(Model.Processes[2], "Prerequisite", "Installing", "Writer prerequisites", "done");
            AssertEntry(Model.Processes[3], "ProductInstaller64", "Installing", "Writer", "done");
            Assert.True(Directory.Exists(InstallFolder));
            Assert.True(File.Exists(Path.Combine(Machine, "Prerequisite.package")));
            Assert.True(File.Exists(Path.Combine(Machine, "ProductInstaller64.package")));
        }

        [Fact]
        public void UninstallRemovesEveryPackage()
        {
            Installed(BundleVersion, "Prerequisite", "ProductInstaller64");
            var Model = Start();
            Assert.Equal(ViewModel.OperationDescription.Uninstall, Model.Operation);

            Model.Uninstall();

            Assert.Equal(ViewModel.StageDescription.Completed, Model.Stage);
            Assert.Equal(3, Model.Processes.Count);
            AssertEntry(Model.Processes[1], "Prerequisite", "Removing", "Writer prerequisites", "done");
            AssertEntry(Model.Processes[2], "ProductInstaller64", "Removing", "Writer", "done");
            Assert.Empty(Directory.GetFiles(Machine));
        }

        [Fact]
        public void AnOlderBundleIsUpgraded()
        {
            Installed("1.0.0.0");
            var Model = Start();
            Assert.Equal(ViewModel.OperationDescription.Update, Model.Operation);
            Model.InstallPath = Path.Combine(Machine, "Writer");

            Model.Install();

            Assert.Equal("Upgrading", Model.GetProcess("ProductInstaller64").Action);
        }

        [Fact]
        public void ANewerBundleIsADowngrade()
        {
            Installed("3.0.0.0");

            Assert.Equal(ViewModel.OperationDescription.Downgrade, Start().Operation);
        }

        [Fact]
        public void AnUnsignedInstallerOnlyUninstallsTheInstalledProduct()
        {
            Assert.Equal(ViewModel.OperationDescription.Unsigned, Start(UnsignedInstaller).Operation);

            // Only a package record is written, with no bundle.version, so Detect sees the package
            // present but no installed bundle.
            Installed(null, "ProductInstaller64");

            Assert.Equal(ViewModel.OperationDescription.Uninstall, Start(UnsignedInstaller).Operation);
        }

        [Fact]
        public void CancelStopsTheInstallAtTheNextProgress()
        {
            var Model = Start();
            Model.InstallPath = Path.Combine(Machine, "Writer");
            // The handler cancels on the first ExecuteProgress; the test expects the engine's
            // OnProgress at 0 percent to get Cancel, so the first package stops before its record
            // is written and ProductInstaller64 never starts, hence its null status.
            Bootstrapper.ExecuteProgress += (sender, e) => Model.Cancel();

            Model.Install();

            Assert.Equal(ViewModel.StageDescription.Cancelled, Model.Stage);
            Assert.Equal(new[] { "cancelling", "cancelling", "cancelling", null }, Model.Processes.Select(Entry => Entry.Status));
            Assert.False(File.Exists(Path.Combine(Machine, "Prerequisite.package")));
        }

        [Fact]
        public void AFailedPackageFailsTheInstallAndItsLogJoinsTheBundleLog()
        {
            var Model = Start();
            var File = Path.Combine(Machine, "file");
            System.IO.File.WriteAllText(File, "");
            // The install folder lies under a plain file, so creating it throws; the engine writes
            // the message and an error line to base_Prerequisite.log, and the test expects each of
            // those lines in the bundle log prefixed by that file name.
            Model.InstallPath = Path.Combine(File, "Writer");

            Model.Install();

            Assert.Equal(ViewModel.StageDescription.Failed, Model.Stage);
            Assert.Equal("fail", Model.GetProcess("Prerequisite").Status);
            var PackageLog = System.IO.File.ReadAllLines(Path.Combine(LogFolder, "base_Prerequisite.log"));
            Assert.NotEmpty(PackageLog);
            var Lines = System.IO.File.ReadAllLines(BundleLog);
            foreach (var Line in PackageLog) Assert.Contains("base_Prerequisite.log: " + Line, Lines);
        }

        [Fact]
        public void TheInstallFolderIsReadFromTheRegistry()
        {
            const string Key = @"SOFTWARE\Zalsatro\Writer";
            // The key is created under HKEY_LOCAL_MACHINE and its parent tree deleted in finally,
            // so it is removed even when the assert fails.
            using (var Created = Registry.LocalMachine.CreateSubKey(Key)) Created.SetValue("Installation", "/opt/Writer");
            try
            {
                Assert.Equal("/opt/Writer", Start().InstallPath);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Zalsatro");
            }
        }
    }
}
