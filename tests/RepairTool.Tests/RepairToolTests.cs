/*
 * Checks the repair tool both end to end and rule by rule. Mode tests copy RepairTool.exe and its
 * libraries into a fresh temp folder with NewInstallDir, start it under Mono through Start or Run,
 * then inspect the files, registry values and log the run left behind. Rule tests call
 * RepairImageGallery methods in this process against the same registry. xUnit builds a new
 * instance for each test, so the constructor clears the touched keys before every test and each
 * test sees only what it or the tool wrote.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using Velnera.Utils;
using Xunit;

namespace RepairTool.Tests
{
    /// <summary>
    /// Runs RepairTool.exe under Mono on a copy laid out in a scratch folder, and the repair's
    /// rules in-process; both use the scratch registry that tests/run points Mono at.
    /// </summary>
    public class RepairToolTests
    {
        #region 构造

        /// <summary>
        /// Relative path of the install key, checked under both the current-user and local-machine
        /// roots.
        /// </summary>
        private const string TstKey = @"SOFTWARE\Bellano\Tst";
        private const string MimeKey = @"MIME\Database\Content Type\application/x-autocad";
        private const string FipsKey = @"SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy";
        /// <summary>
        /// The repair should leave the XP file's contents under the normal name and remove the XP
        /// name, and tests tell the two apart by the text written into each.
        /// </summary>
        private const string NanUI = "velnera.base.NetDimension.NanUI.dll";
        private const string NanUIXp = "velnera.base.NetDimension.NanUI.XP.dll";

        /// <summary>
        /// The tool's exe, config and libraries are copied from this folder, so they must be built
        /// next to the test assembly.
        /// </summary>
        private static readonly string BinDir = Path.GetDirectoryName(typeof(RepairToolTests).Assembly.Location);
        /// <summary>
        /// Goes five levels up from the test output to the repo root and then into the viewer
        /// program's build output, which the XP test copies from.
        /// </summary>
        private static readonly string StubDir = Path.Combine(BinDir, "..", "..", "..", "..", "..", "stubs", "DwgTstTool", "bin", "Debug", "net10.0");

        /// <summary>
        /// Each test starts from a registry without the keys that the repair touches.
        /// </summary>
        public RepairToolTests()
        {
            // With false as the second argument, a missing tree is not an error, so a clean
            // registry still works.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Bellano", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Bellano", false);
            Registry.LocalMachine.DeleteSubKeyTree(FipsKey, false);
            // Under the classes root only the MIME tree is removed, which drops the extension
            // mapping that AddReg4Dwg writes.
            Registry.ClassesRoot.DeleteSubKeyTree("MIME", false);
        }

        #endregion

        #region Modes

        [Fact]
        public void NoArgument_PrintsRepairsAndWaitsForKey()
        {
            string dir = NewInstallDir();

            // Under Mono, ReadKey waits only on a terminal, so script gives the tool one.
            Process tool = Start(dir, "script", "-qec \"mono RepairTool.exe\" /dev/null");
            // Once trimmed, the first line must be six dots and the next only non-empty. A 500 ms
            // wait that times out then shows the tool is blocked waiting for a key.
            Assert.Equal("......", tool.StandardOutput.ReadLine().Trim());
            Assert.NotEmpty(tool.StandardOutput.ReadLine());
            Assert.False(tool.WaitForExit(500));
            // One key through script's terminal lets the read return, and closing stdin ends the
            // input.
            tool.StandardInput.Write('x');
            tool.StandardInput.Close();
            Assert.True(tool.WaitForExit(10000));

            // The interactive mode also does the repair, and the install path is the scratch
            // folder because the tool runs from there.
            Assert.Equal(dir, GetValue(Registry.CurrentUser, TstKey, "INSTALLPATH"));
        }

        [Fact]
        public void Silent_DoesEachStepOfTheRepair_AndASecondRunChangesNothing()
        {
            string dir = NewInstallDir();
            // Each file gets different contents so the assertions can tell which one ended up
            // under which name.
            File.WriteAllText(Path.Combine(dir, NanUI), "normal");
            File.WriteAllText(Path.Combine(dir, NanUIXp), "xp");
            File.WriteAllText(Path.Combine(dir, "DwgTstTool.exe"), "32");
            File.WriteAllText(Path.Combine(dir, "DwgTstTool64.exe"), "64");
            // FIPS policy is switched on so that the run has to set it to 0.
            SetValue(Registry.LocalMachine, FipsKey, "Enabled", 1);

            // Silent mode prints nothing. The second run, on files already swapped, must also
            // print nothing and keep the state checked below, such as a single backup.
            Assert.Empty(Run(dir, "-s"));
            Assert.Empty(Run(dir, "-s"));

            Assert.Equal("xp", File.ReadAllText(Path.Combine(dir, NanUI)));
            Assert.False(File.Exists(Path.Combine(dir, NanUIXp)));
            Assert.Equal(".dwg", GetValue(Registry.ClassesRoot, MimeKey, "Extension"));
            Assert.Equal("64", File.ReadAllText(Path.Combine(dir, "DwgTstTool.exe")));
            Assert.False(File.Exists(Path.Combine(dir, "DwgTstTool64.exe")));
            // The 2* pattern matches the timestamp suffix. Exactly one match shows the second run
            // made no new backup.
            string backup = Assert.Single(Directory.GetFiles(dir, "DwgTstTool.exe2*"));
            Assert.Equal("32", File.ReadAllText(backup));
            // The 14-digit suffix is read as local time, and the range check fails if it is older
            // than five minutes or lies in the future.
            DateTime stamp = DateTime.ParseExact(Path.GetFileName(backup).Substring("DwgTstTool.exe".Length), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            Assert.InRange((DateTime.Now - stamp).TotalMinutes, 0, 5);
            Assert.Equal(0, GetValue(Registry.LocalMachine, FipsKey, "Enabled"));
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                Assert.Equal(dir, GetValue(root, TstKey, "INSTALLPATH"));
                Assert.Equal("泰识图", GetValue(root, TstKey, "Description"));
            }
        }

        [Fact]
        public void XP_EndsTheViewerRepairsAndStartsItAgain()
        {
            string dir = NewInstallDir();
            // The same apphost goes under both exe names, and the dll and runtimeconfig let it
            // start from the scratch folder.
            File.Copy(Path.Combine(StubDir, "DwgTstTool"), Path.Combine(dir, "DwgTstTool.exe"));
            File.Copy(Path.Combine(StubDir, "DwgTstTool"), Path.Combine(dir, "DwgTstTool64.exe"));
            File.Copy(Path.Combine(StubDir, "DwgTstTool.dll"), Path.Combine(dir, "DwgTstTool.dll"));
            File.Copy(Path.Combine(StubDir, "DwgTstTool.runtimeconfig.json"), Path.Combine(dir, "DwgTstTool.runtimeconfig.json"));
            // Reading the first line waits until the viewer is running, so the tool has a process
            // to end.
            Process viewer = Process.Start(new ProcessStartInfo(Path.Combine(dir, "DwgTstTool.exe")) { UseShellExecute = false, RedirectStandardOutput = true });
            viewer.StandardOutput.ReadLine();

            Process tool = Start(dir, "mono", "RepairTool.exe XP");
            // The restarted viewer writes its line to the tool's output, which it inherits.
            string restarted = tool.StandardOutput.ReadLine();
            bool ended = viewer.WaitForExit(10000);
            // The restarted viewer is killed before the asserts run, so a failing assert leaves no
            // process behind.
            foreach (Process item in Process.GetProcessesByName("DwgTstTool"))
            {
                item.Kill();
            }

            Assert.True(ended);
            // AppContext.BaseDirectory ends with a separator, so the match proves the restarted
            // process ran from the scratch folder.
            Assert.Equal("DwgTstTool stand-in started in " + dir + Path.DirectorySeparatorChar, restarted);
            Assert.False(File.Exists(Path.Combine(dir, "DwgTstTool64.exe")));
            Assert.Single(Directory.GetFiles(dir, "DwgTstTool.exe2*"));
        }

        [Fact]
        public void U_RemovesTheInstallPathKeyOnly_AndEndsQuietlyWhenItIsGone()
        {
            string dir = NewInstallDir();
            // The silent run creates the install key for the uninstall steps to remove.
            Run(dir, "-s");
            // This sibling key has the same value name and must survive the uninstall.
            SetValue(Registry.CurrentUser, @"SOFTWARE\Bellano\Other", "INSTALLPATH", "other");

            // Both spellings are accepted. The second run finds the value already gone and must
            // still print nothing and log no ERROR.
            Assert.Empty(Run(dir, "-u"));
            Assert.Empty(Run(dir, "U"));

            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                Assert.Null(GetValue(root, TstKey, "INSTALLPATH"));
            }
            Assert.Equal("other", GetValue(Registry.CurrentUser, @"SOFTWARE\Bellano\Other", "INSTALLPATH"));
            Assert.DoesNotContain("ERROR", File.ReadAllText(Path.Combine(dir, "RepairTool.log")));
        }

        [Fact]
        public void FailedStep_IsLoggedBesideTheExe_AndTheToolEndsNormally()
        {
            string dir = NewInstallDir();
            // A folder under the viewer's exe name makes the 64-bit swap throw.
            Directory.CreateDirectory(Path.Combine(dir, "DwgTstTool.exe"));
            // The 64-bit exe is present so that the swap is attempted.
            File.WriteAllText(Path.Combine(dir, "DwgTstTool64.exe"), "64");

            // The exception goes to the log, yet nothing is printed and Run still sees exit code
            // 0.
            Assert.Empty(Run(dir, "-s"));

            Assert.Contains("System.IO.IOException", File.ReadAllText(Path.Combine(dir, "RepairTool.log")));
        }

        #endregion

        #region Rules

        [Fact]
        public void AddReg4Dwg_LeavesAnUpperCaseExtension_RewritesAnother()
        {
            RepairImageGallery repair = new RepairImageGallery();

            // .DWG is left untouched, which shows the comparison ignores case. .dxf differs and is
            // rewritten as .dwg.
            SetValue(Registry.ClassesRoot, MimeKey, "Extension", ".DWG");
            repair.AddReg4Dwg();
            Assert.Equal(".DWG", GetValue(Registry.ClassesRoot, MimeKey, "Extension"));

            SetValue(Registry.ClassesRoot, MimeKey, "Extension", ".dxf");
            repair.AddReg4Dwg();
            Assert.Equal(".dwg", GetValue(Registry.ClassesRoot, MimeKey, "Extension"));
        }

        [Fact]
        public void WriteInstallPath_LeavesAPathDifferingByCaseOrSeparator_RewritesAnother()
        {
            string installPath = Path.GetDirectoryName(typeof(RepairInstall).Assembly.Location);
            // The current-user value differs only by case and a trailing separator, so it is kept.
            // The local-machine value points elsewhere and is rewritten.
            SetValue(Registry.CurrentUser, TstKey, "INSTALLPATH", installPath.ToUpper() + Path.DirectorySeparatorChar);
            SetValue(Registry.LocalMachine, TstKey, "INSTALLPATH", Path.Combine(installPath, "old"));

            new RepairImageGallery().WriteInstallPath("Tst", "viewer");

            Assert.Equal(installPath.ToUpper() + Path.DirectorySeparatorChar, GetValue(Registry.CurrentUser, TstKey, "INSTALLPATH"));
            // No Description under the current user shows that keeping a path also skips writing
            // the Description.
            Assert.Null(GetValue(Registry.CurrentUser, TstKey, "Description"));
            Assert.Equal(installPath, GetValue(Registry.LocalMachine, TstKey, "INSTALLPATH"));
            Assert.Equal("viewer", GetValue(Registry.LocalMachine, TstKey, "Description"));
        }

        [Fact]
        public void DisableFips4GetMd5_CreatesNoKeyWhereThereIsNone()
        {
            // The constructor has removed the FIPS key, so none exists when this runs.
            RepairImageGallery.DisableFips4GetMd5();

            Assert.Null(GetValue(Registry.LocalMachine, FipsKey, "Enabled"));
        }

        #endregion

        #region Helpers

        private static string NewInstallDir()
        {
            // The GUID in N format gives each test its own 32-hex-digit folder.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string name in new[] { "RepairTool.exe", "RepairTool.exe.config", "Velnera.dll", "log4net.dll" })
            {
                File.Copy(Path.Combine(BinDir, name), Path.Combine(dir, name));
            }
            return dir;
        }

        private static Process Start(string dir, string fileName, string arguments)
        {
            // Input and output are redirected so tests can read lines and send a key, and fileName
            // runs directly without a shell.
            return Process.Start(new ProcessStartInfo(fileName, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        }

        private static string Run(string dir, string args)
        {
            Process tool = Start(dir, "mono", "RepairTool.exe " + args);
            // Reading to the end before WaitForExit keeps a full pipe buffer from blocking both
            // processes.
            string output = tool.StandardOutput.ReadToEnd();
            tool.WaitForExit();
            Assert.Equal(0, tool.ExitCode);
            return output;
        }

        private static object GetValue(RegistryKey root, string subKey, string name)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                // Returns null when either the key or the value is missing, which the Assert.Null
                // checks rely on.
                return key == null ? null : key.GetValue(name);
            }
        }

        private static void SetValue(RegistryKey root, string subKey, string name, object value)
        {
            // CreateSubKey opens the key or creates it along with any missing parents, so values
            // can be seeded into an empty registry.
            using (RegistryKey key = root.CreateSubKey(subKey))
            {
                key.SetValue(name, value);
            }
        }

        #endregion
    }
}
