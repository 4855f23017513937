/*
 * Runs the cleaner as a separate dotnet process against file trees built in a temporary folder,
 * then checks which files remain and what the log says. Each test lays out its folders under
 * sRoot. Run copies the tool into sRoot/tool, optionally writes a manifest beside it, and passes
 * the shared and estimating folders as environment variables. Log reads the log file from that
 * tool folder, and Dispose deletes the whole tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Sage.Install.Tools.STO98HardLinkCleaner.Tests
{
    public class CleanerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own empty temporary
        /// folder.
        /// </summary>
        private readonly string sRoot = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// RemovesExeCopiesFromAllThreeTargets asserts that A.exe and C.EXE are removed from each
        /// target. B.dll stays, and so does D.exe, which has no copy in the shared folder.
        /// </summary>
        private const string sManifest = "<Patch><Products>"
            + "<Product><Name>One</Name><Files><PatchFile><TargetFile>A.exe</TargetFile></PatchFile>"
            + "<PatchFile><TargetFile>B.dll</TargetFile></PatchFile></Files></Product>"
            + "<Product><Name>Two</Name><Files><PatchFile><TargetFile>C.EXE</TargetFile></PatchFile>"
            + "<PatchFile><TargetFile>D.exe</TargetFile></PatchFile></Files></Product>"
            + "</Products></Patch>";

        // Copies the tool into its own folder under sRoot, writes the manifest there unless it
        // is null, and runs the tool with the two folders set in its environment alone.
        private int Run(string sManifestXml, string sShared, string sEstimating)
        {
            string sTool = Path.Combine(sRoot, "tool");
            Directory.CreateDirectory(sTool);
            foreach (string sFile in new string[] { "STO98HardLinkCleaner.dll", "STO98HardLinkCleaner.runtimeconfig.json", "InstallSDK.dll" })
            {
                // Overwrite is on because a test may call Run twice, as
                // FailsWhenManifestIsMissingOrNotAManifest does.
                File.Copy(Path.Combine(AppContext.BaseDirectory, sFile), Path.Combine(sTool, sFile), true);
            }

            if (sManifestXml != null)
            {
                // With null, nothing is written, so a manifest the test placed in the tool folder
                // beforehand is kept.
                File.WriteAllText(Path.Combine(sTool, "PatchManifest.xml"), sManifestXml);
            }

            ProcessStartInfo psi = new ProcessStartInfo("dotnet", Path.Combine(sTool, "STO98HardLinkCleaner.dll"));
            psi.RedirectStandardOutput = true;
            // A separator is appended so that a path written as [EstimatingPath]Estimating\
            // expands, through StrMan.ExpVar, to sRoot/Est/Estimating/ when sEstimating is
            // sRoot/Est.
            psi.Environment["SharedDirectory"] = sShared + Path.DirectorySeparatorChar;
            psi.Environment["EstimatingPath"] = sEstimating + Path.DirectorySeparatorChar;

            using (Process p = Process.Start(psi))
            {
                // Output is drained before WaitForExit so that a full output pipe cannot block the
                // child process and hang the wait.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public void Dispose()
        {
            Directory.Delete(sRoot, true);
        }

        private string Log()
        {
            return File.ReadAllText(Path.Combine(sRoot, "tool", "STO98HardLinkCleanerLog.txt"));
        }

        private void Touch(string sDir, params string[] sFiles)
        {
            Directory.CreateDirectory(sDir);
            foreach (string sFile in sFiles)
            {
                File.WriteAllText(Path.Combine(sDir, sFile), "");
            }
        }

        [Fact]
        public void RemovesExeCopiesFromAllThreeTargets()
        {
            string sShared = Path.Combine(sRoot, "Shared");
            string[] sTargets = { Path.Combine(sRoot, "Accounting"), Path.Combine(sRoot, "Est", "Estimating"), sRoot };
            Touch(sShared, "A.exe", "B.dll", "C.EXE");
            foreach (string sTarget in sTargets)
            {
                Touch(sTarget, "A.exe", "B.dll", "C.EXE", "D.exe");
            }
            Directory.CreateDirectory(Path.Combine(sRoot, "tool"));
            // An older log is planted first; the assertion at the end shows the run replaces the
            // log rather than appending to it.
            File.WriteAllText(Path.Combine(sRoot, "tool", "STO98HardLinkCleanerLog.txt"), "line of an older log");

            Assert.Equal(0, Run(sManifest, sShared, Path.Combine(sRoot, "Est")));

            foreach (string sTarget in sTargets)
            {
                Assert.False(File.Exists(Path.Combine(sTarget, "A.exe")));
                Assert.False(File.Exists(Path.Combine(sTarget, "C.EXE")));
                Assert.True(File.Exists(Path.Combine(sTarget, "B.dll")));
                Assert.True(File.Exists(Path.Combine(sTarget, "D.exe")));
            }
            Assert.True(File.Exists(Path.Combine(sShared, "A.exe")));
            Assert.True(File.Exists(Path.Combine(sShared, "C.EXE")));
            Assert.Contains("completed successfully", Log());
            Assert.DoesNotContain("older log", Log());
        }

        [Fact]
        public void FailsWhenManifestIsMissingOrNotAManifest()
        {
            Assert.NotEqual(0, Run(null, sRoot, sRoot));
            Assert.Contains("PatchManifest.xml was not found", Log());

            // The tool folder already exists from the first run, so a non-manifest file can be
            // placed there; passing null keeps it.
            File.WriteAllText(Path.Combine(sRoot, "tool", "PatchManifest.xml"), "<Other />");
            Assert.NotEqual(0, Run(null, sRoot, sRoot));
            Assert.Contains("could not be loaded", Log());
        }

        [Fact]
        public void SkipsMissingTargetAndTheSharedFolderItself()
        {
            // [EstimatingPath]Estimating\ is the shared folder, and no Accounting folder exists.
            string sShared = Path.Combine(sRoot, "Estimating");
            Touch(sShared, "A.exe");
            Touch(sRoot, "A.exe");

            // With EstimatingPath set to sRoot, the Estimating target resolves to sShared itself,
            // so its A.exe must survive while the copy directly in sRoot is removed.
            Assert.Equal(0, Run(sManifest, sShared, sRoot));

            Assert.True(File.Exists(Path.Combine(sShared, "A.exe")));
            Assert.False(File.Exists(Path.Combine(sRoot, "A.exe")));
            Assert.Contains("doesn't exist", Log());
            Assert.Contains("are the same", Log());
        }
    }
}
