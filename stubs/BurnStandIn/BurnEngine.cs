// Stand-in for Burn, the WiX v3 bundle engine, which runs only on Windows. It does Burn's part
// for the calls that the bootstrapper application makes, on a folder that stands for the machine,
// and calls the application back on the thread that called it. Members that the application
// never calls throw NotImplementedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnStandIn
{
    public class BurnEngine : IBootstrapperEngine
    {
        private const int E_NOTFOUND = unchecked((int)0x80070490);
        private const int ERROR_MORE_DATA = unchecked((int)0x800700EA);
        private const int ERROR_INSTALL_USEREXIT = unchecked((int)0x80070642);
        private static readonly XNamespace ManifestNamespace = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        private readonly string MachineFolder;
        private readonly Dictionary<string, string> Variables;
        private readonly string BundleId;
        private readonly List<string> PackageIds;
        private readonly Dictionary<string, PackageState> States = new Dictionary<string, PackageState>();
        private readonly Dictionary<string, RequestState> Requests = new Dictionary<string, RequestState>();
        private LaunchAction PlannedLaunchAction;

        /// <summary>The application that BootstrapperApplicationFactory.Create returned.</summary>
        public IBootstrapperApplication Application { get; set; }
        public int ExitCode { get; private set; }
        public ManualResetEvent Quitted { get; private set; }

        /// <summary>
        /// BAFolder holds BootstrapperApplicationData.xml; MachineFolder records what is installed:
        /// "bundle.version" the bundle's version, and "PackageId.package" each installed package.
        /// </summary>
        public BurnEngine(string BAFolder, string MachineFolder, Dictionary<string, string> Variables)
        {
            this.MachineFolder = MachineFolder;
            this.Variables = Variables;
            var Root = XDocument.Load(Path.Combine(BAFolder, "BootstrapperApplicationData.xml")).Root;
            BundleId = (string)Root.Element(ManifestNamespace + "WixBundleProperties").Attribute("Id");
            PackageIds = Root.Elements(ManifestNamespace + "WixPackageProperties").Select(Package => (string)Package.Attribute("Package")).ToList();
            Quitted = new ManualResetEvent(false);
        }

        private string BundleRecord
        {
            get { return Path.Combine(MachineFolder, "bundle.version"); }
        }

        private string PackageRecord(string PackageId)
        {
            return Path.Combine(MachineFolder, PackageId + ".package");
        }

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            string Value;
            if (!Variables.TryGetValue(wzVariable, out Value)) return E_NOTFOUND;
            var Chars = (Value + "\0").ToCharArray();
            if (pcchValue < Chars.Length)
            {
                pcchValue = Chars.Length;
                return ERROR_MORE_DATA;
            }
            Marshal.Copy(Chars, 0, wzValue, Chars.Length);
            return 0;
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            Variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
        }

        public void Log(LogLevel level, string wzMessage)
        {
            File.AppendAllText(Variables["WixBundleLog"], wzMessage + Environment.NewLine);
        }

        public void Detect(IntPtr hwndParent)
        {
            bool BundleInstalled = File.Exists(BundleRecord);
            Application.OnDetectBegin(BundleInstalled, PackageIds.Count);
            if (BundleInstalled)
            {
                var Installed = new Version(File.ReadAllText(BundleRecord).Trim());
                var Current = new Version(Variables["WixBundleVersion"]);
                var Operation = Installed < Current ? RelatedOperation.MajorUpgrade : Installed == Current ? RelatedOperation.None : RelatedOperation.Downgrade;
                long PackedVersion = ((long)Installed.Major << 48) | ((long)Installed.Minor << 32) | ((long)Math.Max(Installed.Build, 0) << 16) | (long)Math.Max(Installed.Revision, 0);
                // The bundle reports itself as the related bundle, with its own Id, an empty
                // provider key and per-machine fixed to true; Burn reports the Id and scope of the
                // bundle it actually found installed.
                Application.OnDetectRelatedBundle(BundleId, RelationType.Upgrade, "", true, PackedVersion, Operation);
            }
            foreach (var PackageId in PackageIds)
            {
                Application.OnDetectPackageBegin(PackageId);
                States[PackageId] = File.Exists(PackageRecord(PackageId)) ? PackageState.Present : PackageState.Absent;
                Application.OnDetectPackageComplete(PackageId, 0, States[PackageId]);
            }
            Application.OnDetectComplete(0);
        }

        public void Plan(LaunchAction action)
        {
            PlannedLaunchAction = action;
            Application.OnPlanBegin(PackageIds.Count);
            foreach (var PackageId in PackageIds)
            {
                // Every action other than Install requests Absent, including Repair and Modify,
                // and OnPlanPackageBegin may change it; Burn instead starts from each package's
                // own default for the action, such as Repair for a repair.
                var Requested = action == LaunchAction.Install ? RequestState.Present : RequestState.Absent;
                Application.OnPlanPackageBegin(PackageId, ref Requested);
                Requests[PackageId] = Requested;
                Application.OnPlanPackageComplete(PackageId, 0, States[PackageId], Requested, PlannedAction(PackageId), ActionState.None);
            }
            Application.OnPlanComplete(0);
        }

        private ActionState PlannedAction(string PackageId)
        {
            bool Present = States[PackageId] == PackageState.Present;
            if (Requests[PackageId] == RequestState.Present && !Present) return ActionState.Install;
            if ((Requests[PackageId] == RequestState.Absent || Requests[PackageId] == RequestState.ForceAbsent) && Present) return ActionState.Uninstall;
            return ActionState.None;
        }

        public void Apply(IntPtr hwndParent)
        {
            Application.OnApplyBegin();
            var Executing = PackageIds.Where(PackageId => PlannedAction(PackageId) != ActionState.None).ToList();
            if (Executing.Any(PackageId => PlannedAction(PackageId) == ActionState.Install))
            {
                Application.OnCacheBegin();
                // Caching copies nothing and reports the fixed steps 0, 50 and 100, where Burn
                // reports the bytes of each container it acquires.
                for (int Percent = 0; Percent <= 100; Percent += 50)
                    Application.OnCacheAcquireProgress("WixAttachedContainer", null, Percent, 100, Percent);
                Application.OnCacheComplete(0);
            }

            int Status = 0;
            Application.OnExecuteBegin(Executing.Count);
            for (int i = 0; i < Executing.Count && Status == 0; i++)
            {
                var PackageId = Executing[i];
                Application.OnExecutePackageBegin(PackageId, true);
                for (int Percent = 0; Percent <= 100 && Status == 0; Percent += 50)
                {
                    int Overall = (i * 100 + Percent) / Executing.Count;
                    Application.OnExecuteProgress(PackageId, Percent, Overall);
                    if (Application.OnProgress(Percent, Overall) == Result.Cancel) Status = ERROR_INSTALL_USEREXIT;
                }
                var PackageLog = new StringBuilder();
                if (Status == 0) Status = ExecutePackage(PackageId, PackageLog);
                if (Status != 0) PackageLog.AppendLine("Error 0x" + Status.ToString("X8") + " executing package " + PackageId);
                var BundleLog = Variables["WixBundleLog"];
                File.WriteAllText(BundleLog.Substring(0, BundleLog.Length - 4) + "_" + PackageId + ".log", PackageLog.ToString());
                // No restart is ever reported, where Burn passes on the restart that a package
                // asks for.
                Application.OnExecutePackageComplete(PackageId, Status, ApplyRestart.None, 0);
            }
            Application.OnExecuteComplete(Status);

            if (Status == 0)
            {
                if (PlannedLaunchAction == LaunchAction.Install) File.WriteAllText(BundleRecord, Variables["WixBundleVersion"]);
                else File.Delete(BundleRecord);
            }
            Application.OnApplyComplete(Status, ApplyRestart.None);
        }

        /// <summary>
        /// Installing creates the folder that INSTALLFOLDER names and records the package; removing
        /// deletes the record. Returns the HRESULT of the exception that stops it, else 0.
        /// </summary>
        private int ExecutePackage(string PackageId, StringBuilder PackageLog)
        {
            try
            {
                if (PlannedAction(PackageId) == ActionState.Install)
                {
                    PackageLog.AppendLine("Installing " + PackageId + " into " + Variables["INSTALLFOLDER"]);
                    Directory.CreateDirectory(Variables["INSTALLFOLDER"]);
                    File.WriteAllText(PackageRecord(PackageId), Variables["INSTALLFOLDER"]);
                    States[PackageId] = PackageState.Present;
                }
                else
                {
                    PackageLog.AppendLine("Removing " + PackageId);
                    File.Delete(PackageRecord(PackageId));
                    States[PackageId] = PackageState.Absent;
                }
                return 0;
            }
            catch (Exception Error)
            {
                PackageLog.AppendLine(Error.Message);
                // Mono gives some exceptions a plain Win32 error code; Burn reports it as an HRESULT.
                return Error.HResult < 0 ? Error.HResult : unchecked((int)0x80070000) | (Error.HResult & 0xFFFF);
            }
        }

        public void Quit(int dwExitCode)
        {
            ExitCode = dwExitCode;
            Quitted.Set();
        }

        public void GetPackageCount(out int pcPackages) { throw new NotImplementedException(); }
        public int GetVariableNumeric(string wzVariable, out long pllValue) { throw new NotImplementedException(); }
        public int GetVariableVersion(string wzVariable, out long pqwValue) { throw new NotImplementedException(); }
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotImplementedException(); }
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotImplementedException(); }
        public void EvaluateCondition(string wzCondition, out bool pf) { throw new NotImplementedException(); }
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) { throw new NotImplementedException(); }
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) { throw new NotImplementedException(); }
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { throw new NotImplementedException(); }
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { throw new NotImplementedException(); }
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { throw new NotImplementedException(); }
        public void SetVariableNumeric(string wzVariable, long llValue) { throw new NotImplementedException(); }
        public void SetVariableVersion(string wzVariable, long qwValue) { throw new NotImplementedException(); }
        public void CloseSplashScreen() { throw new NotImplementedException(); }
        public int Elevate(IntPtr hwndParent) { throw new NotImplementedException(); }
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { throw new NotImplementedException(); }
    }
}
