/*
 * Runs the example host under mono against a fresh temporary folder, the way a user would run the
 * installer. Each test gets a unique temp folder with a Desktop, whose path also serves as HOME.
 * Run copies the stub web files into the chosen web folder, starts the host and records its output
 * and exit code. It then kills whatever is left running, noting in serverEnded whether anything
 * was found. The tests then check the customized index.htm and web.config, the printed output and
 * those two recorded values, and Dispose removes the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace MSInstaller
{

	/// <summary>
	/// Runs the installer as a user does, through the example host, on a new TARGET made from stubs/Web.
	/// </summary>
	public class MSBinarySetupTests : IDisposable
	{
        /// <summary>
        /// TrimEnd followed by one "/" leaves exactly one trailing slash, so file names can be
        /// appended to bin directly.
        /// </summary>
        private static readonly string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        private static readonly string stubs = Path.GetFullPath(Path.Combine(bin, "../../../../stubs/"));
        /// <summary>
        /// Each test instance gets its own folder: the "N" format gives 32 hex digits without
        /// hyphens, and the trailing slash lets paths be appended directly.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        private readonly string target;
        /// <summary>
        /// Both fields are set by Run and read by a test only after Run returns.
        /// </summary>
        private int exitCode;
        private bool serverEnded;

        public MSBinarySetupTests()
        {
            target = temp + "target/";
            // HOME is set to temp, and the setup log is read from temp + "Desktop/TestFile.txt",
            // so this folder must exist beforehand.
            Directory.CreateDirectory(temp + "Desktop");
        }

        public void Dispose()
        {
            // The recursive delete also removes target and anything the installer wrote there.
            Directory.Delete(temp, true);
        }

        //com Copies the web application into webFolder and runs the host with the given server
        //com type and APP, waiting until its output holds until; more holds the further arguments.
        private string Run(string webFolder, string iis, string app, string until, params string[] more)
        {
            // webFolder must end with a slash because file names are appended to it directly.
            // Every test's webFolder lies under target, so this call also creates target for the
            // copy at 131.
            Directory.CreateDirectory(webFolder);
            foreach (string file in Directory.GetFiles(stubs + "Web"))
            {
                // The copy does not overwrite, so a second Run on the same folder throws; tests
                // that run twice delete target in between.
                File.Copy(file, webFolder + Path.GetFileName(file));
            }
            File.Copy(bin + "MS_CassiniWebServer.exe", target + "MS_CassiniWebServer.exe", true);
            // The host treats every argument except the last as a /KEY=value parameter and the
            // last as the assembly to load. With no extra arguments, the join adds only an empty
            // string.
            string args = "InstallUtil.exe /APP=" + app + " /VERSION=2.0 /IIS=" + iis + " /SITE=Default /PROGDIR=/opt/Programs/"
                + " /MANUFACTURER=M /PRODNAME=P /TARGET=" + target + " " + string.Join(" ", more) + " MSInstaller.dll";
            ProcessStartInfo start = new ProcessStartInfo("mono", args);
            start.WorkingDirectory = bin;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // MONO_IOMAP=all lets Mono resolve the backslash paths the installer builds, which
            // appear in the asserted texts.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["HOME"] = temp;
            // With stubs first on PATH, a program launched by name is looked up in stubs before
            // the system folders.
            start.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            StringBuilder output = new StringBuilder();
            Process run = Process.Start(start);
            // The handler runs on another thread, hence the lock; at end of stream Data is null,
            // which appends an empty line.
            run.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            run.BeginOutputReadLine();
            //com The started server holds the output open, so wait for the exit alone.
            Assert.True(run.WaitForExit(60000));
            exitCode = run.ExitCode;
            // Polls at most 100 times at 100 ms each, about 10 seconds. An empty until ends the
            // loop at once, because Contains("") is true.
            for (int i = 0; i < 100 && !output.ToString().Contains(until); i++)
            {
                Thread.Sleep(100);
            }
            // pkill exits with 0 only if it matched some process whose command line contains temp;
            // here that is read as a server having been running.
            Process end = Process.Start("pkill", "-f " + temp);
            end.WaitForExit();
            serverEnded = end.ExitCode == 0;
            return output.ToString();
        } // end Run

        [Fact]
        public void CassiniCustomizesBothFilesAndServesThePage()
        {
            string output = Run(target + "Web/", "Cassini", "BinarySetup", "</html>", "/VDIR=MSServices");
            string page = File.ReadAllText(target + "Web/index.htm");
            Assert.Contains("Version 2.0 of /MSServices on port 6905, installed in " + target + " with its pages in " + target + "Web\\<", page);
            Assert.Contains("<add key=\"AppFolder\" value=\"" + target + "\" />", File.ReadAllText(target + "Web/web.config"));
            Assert.Contains("<add key=\"WebFolder\" value=\"" + target + "Web\\\" />", File.ReadAllText(target + "Web/web.config"));
            // The output holds the URL, followed on the next line by the served page.
            Assert.Contains("http://localhost:6905/MSServices/index.htm\n" + page, output);
            Assert.True(serverEnded);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void IisUsesTheProgramsFolderAndOpensOnlyTheBrowser()
        {
            string output = Run(target, "IIS", "BinarySetup", "index.htm", "/VDIR=MSServices");
            Assert.Contains("port 80, installed in /opt/Programs/M\\P\\2.0\\ with its pages in " + target + "<", File.ReadAllText(target + "index.htm"));
            Assert.Contains("<add key=\"Port\" value=\"80\" />", File.ReadAllText(target + "web.config"));
            Assert.Contains("http://localhost:80/MSServices/index.htm", output);
            Assert.False(serverEnded);
        }

        [Fact]
        public void VsCustomizesWithoutServerOrBrowser()
        {
            string web = target + "MSServices/Web/";
            string output = Run(web, "VS", "BinarySetup", "applicationFolder=", "/VDIR=MSServices");
            Assert.Contains("port 50941, installed in " + target + " with its pages in " + target + "MSServices\\Web\\<", File.ReadAllText(web + "index.htm"));
            Assert.Contains("<add key=\"Port\" value=\"50941\" />", File.ReadAllText(web + "web.config"));
            Assert.DoesNotContain("http://", output);
            Assert.False(serverEnded);
        }

        [Fact]
        public void SourceSetupCustomizesAndOtherAppsLeaveTheFiles()
        {
            string web = target + "MSServices/Web/";
            Run(web, "VS", "SourceSetup", "applicationFolder=", "/VDIR=MSServices");
            Assert.Contains("<add key=\"VDir\" value=\"MSServices\" />", File.ReadAllText(web + "web.config"));
            // Removes the customized files so the second run starts from fresh stub copies.
            Directory.Delete(target, true);
            Run(web, "VS", "None", "applicationFolder=", "/VDIR=MSServices");
            Assert.Equal(File.ReadAllText(stubs + "Web/index.htm"), File.ReadAllText(web + "index.htm"));
            Assert.Equal(File.ReadAllText(stubs + "Web/web.config"), File.ReadAllText(web + "web.config"));
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void SetupLogHoldsParametersAndSettings()
        {
            string output = Run(target + "MSServices/Web/", "VS", "BinarySetup", "applicationFolder=", "/VDIR=MSServices");
            string log = File.ReadAllText(temp + "Desktop/TestFile.txt");
            Assert.Contains("manufacturer = M\n", log);
            Assert.Contains("iis=VS\nwebFolder=" + target + "MSServices\\Web\\\n", log);
            Assert.EndsWith("port=50941\napplicationFolder=" + target + "\n", log);
            Assert.Contains(log, output);
        }

        [Fact]
        public void ErrorsFailTheRunAndLeaveTheFiles()
        {
            // An unknown server type must end the host with exit code 1.
            string output = Run(target + "Web/", "Apache", "None", "", "/VDIR=MSServices");
            Assert.Equal(1, exitCode);
            Assert.Contains("Unknown Server type Apache", output);
            Directory.Delete(target, true);
            // Runs without /VDIR; the asserts require a failure that changes no file and writes no
            // log.
            Run(target + "Web/", "Cassini", "BinarySetup", "");
            Assert.Equal(1, exitCode);
            Assert.Equal(File.ReadAllText(stubs + "Web/index.htm"), File.ReadAllText(target + "Web/index.htm"));
            Assert.False(File.Exists(temp + "Desktop/TestFile.txt"));
        }
	} // end MSBinarySetupTests
} // end MSInstaller
