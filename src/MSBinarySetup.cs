using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.ComponentModel;
using System.Collections;
using System.Configuration.Install;

namespace MSInstaller
{

	/// <summary>
	/// Custom installer that customizes the web application after commit.
	/// </summary>
	//com Specifies whether the RunInstallerAttribute 
	//is set to true for the class.
	[RunInstaller(true)]
	public class MSBinarySetup : Installer
	{
		private System.ComponentModel.IContainer components=null;
        //com BinarySetup or SourceSetup
        private string app;
        //com Major Version String
        private string version;
        //com VS (for Visual Studio web server),
		//com IIS (for IIS) or Cassini
        private string iis;
        //com Full path to the web application
        private string webFolder;
        //com Site name
        private string site;
        //com Virtual directory
        private string vDir;
        //com User supplied Program Files install folder
        private string programsFolder;
        //com Manufacturer
        private string manufacturer;
        //com Product Name
        private string productName;
        //com Cassini port 6905 IIS port 80
        private string port;
        //com Full path of the application
        private string applicationFolder;

        //com Clean up any resources being used.
        protected override void Dispose( bool disposing )
        {
            if( disposing && components!=null )
            {
                components.Dispose();
            }
            base.Dispose( disposing );

        }
        //com The InitializeComponent() call is required for the installer
        //com designer support.
        private void InitializeComponent()
        {
            Committed += new System.Configuration.Install.InstallEventHandler(MSBinarySetup_Committed);
        }

        public MSBinarySetup()
		{
            // This call is required by the Designer.
            InitializeComponent();
		}

        /// <summary>
        /// The base call raises Committed, which runs the web customization.
        /// </summary>
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

        } // end Commit

        /// <summary>
        /// Customizes the installed web application once the installation is committed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MSBinarySetup_Committed(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            SetProperties();
            WriteLog();

            // Other APP values leave the installed files untouched after the settings are read.
            if (app=="BinarySetup" || app=="SourceSetup")
            {
                BinaryInstallCommit();
            }
        }

        /// <summary>
        /// Get command prompt values.
        /// </summary>
        private void SetProperties()
        {
            // Each parameter must be supplied on the command line: a missing key makes the indexer
            // return null and ToString throws, which fails the commit.
            app = Context.Parameters["APP"].ToString();
            version = Context.Parameters["VERSION"].ToString();
            iis = Context.Parameters["IIS"].ToString();
            site = Context.Parameters["SITE"].ToString();
            vDir = Context.Parameters["VDIR"].ToString();
            programsFolder = Context.Parameters["PROGDIR"].ToString();
            manufacturer = Context.Parameters["MANUFACTURER"].ToString();
            productName = Context.Parameters["PRODNAME"].ToString();

            switch (iis)
			{
				case "IIS":
                    port = "80";
                    // PROGDIR must end with a backslash. For example, "C:\Programs\" with M, P and
                    // 2.0 gives "C:\Programs\M\P\2.0\".
                    applicationFolder = string.Format("{0}{1}\\{2}\\{3}\\", programsFolder, manufacturer, productName, version);
					webFolder= Context.Parameters["TARGET"].ToString();
					break;
				case "Cassini":
                    port = "6905";
                    applicationFolder = Context.Parameters["TARGET"].ToString();
					// TARGET must end with a backslash because the subfolder is appended directly.
					webFolder= applicationFolder + "Web\\";
					break;
				case "VS":
                    port = "50941";
                    applicationFolder = Context.Parameters["TARGET"].ToString();
                    webFolder = applicationFolder + "MSServices\\Web\\";
					break;
				default:
					// Any other server type fails the commit, even when APP would skip
					// customization.
					throw new ApplicationException("Unknown Server type " + iis);
			} // end switch
		} // end SetProperties

        private void StartWebApplication()
        {
            if (iis == "Cassini")
            {
                string cassiniPath = applicationFolder + "MS_CassiniWebServer.exe";
                // The arguments are the quoted web folder without its trailing backslash, the
                // port, and "/vDir". For example, "C:\App\" with port 6905 and vDir X gives
                // "C:\App\Web" 6905 /X.
                Process.Start(cassiniPath, "\"" + applicationFolder + "Web\" " + port + " /" + vDir);
                // Gives the server a fixed three seconds to start listening before the browser
                // requests the page. Readiness is not checked.
                Thread.Sleep(3000);
            }
            Process.Start("IExplore.exe", "http://localhost:" + port+"/"+vDir+"/index.htm");
        } // end StartWebApplication

        /// <summary>
        /// Writes the setup parameters and settings to a file on the desktop and opens it.
        /// </summary>
        private void WriteLog()
        {
            // Overwrites TestFile.txt on the desktop on each call.
            string fileName= System.Environment.GetFolderPath(
                Environment.SpecialFolder.DesktopDirectory) + "\\TestFile.txt";
            using(StreamWriter sw = new StreamWriter(fileName, false))
            {
                foreach (DictionaryEntry param in Context.Parameters)
                {
                    sw.WriteLine(string.Format("{0} = {1}", param.Key, param.Value));
                }//end foreach
                sw.WriteLine("{0}={1}", "app", app);
                sw.WriteLine("{0}={1}", "version", version);
                sw.WriteLine("{0}={1}", "iis", iis);
                sw.WriteLine("{0}={1}", "webFolder", webFolder);
                sw.WriteLine("{0}={1}", "site", site);
                sw.WriteLine("{0}={1}", "vDir", vDir);
                sw.WriteLine("{0}={1}", "programsFolder", programsFolder);
                sw.WriteLine("{0}={1}", "manufacturer", manufacturer);
                sw.WriteLine("{0}={1}", "productName", productName);
                sw.WriteLine("{0}={1}", "port", port);
                sw.WriteLine("{0}={1}", "applicationFolder", applicationFolder);
            }//end using

            Process.Start("Notepad.exe", fileName);
        } // end WriteLog

        private void BinaryInstallCommit()
        {
            // Placeholders are matched exactly and case-sensitively. The file is rewritten in
            // place, so a later run finds no placeholders left to replace.
            string text= ReadFile(webFolder + "index.htm");
            text = text.Replace("{Version}", version);
            text = text.Replace("{VDir}", vDir);
            text = text.Replace("{AppFolder}", applicationFolder);
            text = text.Replace("{WebFolder}", webFolder);
            text = text.Replace("{Port}", port);
            WriteFile(webFolder + "index.htm", text);

            text = ReadFile(webFolder + "web.config");
            //Customize the web config
            text = text.Replace("{WebFolder}", webFolder);
            text = text.Replace("{Port}", port);
            text = text.Replace("{VDir}", vDir);
            text = text.Replace("{AppFolder}", applicationFolder);
            text = text.Replace("{WebFolder}", webFolder);
            WriteFile(webFolder + "web.config", text);
            // For the VS server nothing is started and no browser is opened. For IIS only the
            // browser is opened.
            if (iis != "VS")
            {
                StartWebApplication();
            } // end if
        } // end BinaryInstallCommit

        /// <summary>
        /// Reads in the whole file
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string ReadFile(string path)
        {
            string returnString = "";
            using (StreamReader sr = new StreamReader(path))
            {
                returnString = sr.ReadToEnd();
            }
            return returnString;
        } // end ReadFile

        private void WriteFile(string path, string s)
        {
            // false overwrites the whole file rather than appending.
            using (StreamWriter sw = new StreamWriter(path, false))
            {
                sw.Write(s);
            }
        } // end WriteFile
    } // end MSBinarySetup
} // end MSInstaller
