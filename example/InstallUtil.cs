using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace MSInstaller
{

	/// <summary>
	/// Does the installer host's part under Mono: runs each installer of the assembly named
	/// last with the /KEY=value arguments as its parameters.
	/// </summary>
	public class InstallUtil
	{
        public static int Main(string[] args)
        {
            InstallContext context = new InstallContext();
            for (int i = 0; i < args.Length - 1; i++)
            {
                int equals = args[i].IndexOf('=');
                context.Parameters[args[i].Substring(1, equals - 1)] = args[i].Substring(equals + 1);
            } // end for
            IDictionary savedState = new Hashtable();
            try
            {
                foreach (Type type in Assembly.LoadFrom(args[args.Length - 1]).GetExportedTypes())
                {
                    RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                    if (run != null && run.RunInstaller && type.IsSubclassOf(typeof(Installer)))
                    {
                        Installer installer = (Installer)Activator.CreateInstance(type);
                        installer.Context = context;
                        installer.Install(savedState);
                        installer.Commit(savedState);
                        //com Mono's Installer.Commit raises no Committed, so the host raises it
                        //com as Mono's own installutil does.
                        typeof(Installer).GetMethod("OnCommitted", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(installer, new object[] { savedState });
                    } // end if
                } // end foreach
            }
            catch (Exception ex)
            {
                Console.WriteLine((ex is TargetInvocationException ? ex.InnerException : ex).Message);
                return 1;
            }
            return 0;
        } // end Main
	} // end InstallUtil
} // end MSInstaller
