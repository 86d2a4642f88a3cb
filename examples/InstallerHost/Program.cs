using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

// Does the installer host's part and no more: loads an installer assembly, gives its
// [RunInstaller(true)] installers a Context from /key=value arguments (assemblypath set to the
// assembly's path), and runs Install then Commit (Rollback when Install throws), or with /u Uninstall.
// Usage: InstallerHost ASSEMBLY [/u] [/key=value ...]
class Program
{
    static int Main(string[] args)
    {
        string path = Path.GetFullPath(args[0]);
        bool uninstall = args.Contains("/u");
        Assembly assembly = Assembly.LoadFrom(path);
        foreach (Type type in assembly.GetTypes().Where(t => typeof(Installer).IsAssignableFrom(t) && t.GetCustomAttributes<RunInstallerAttribute>().Any(a => a.RunInstaller)))
        {
            Installer installer = (Installer)Activator.CreateInstance(type);
            installer.Context = new InstallContext();
            foreach (string arg in args.Skip(1).Where(a => a != "/u"))
            {
                int equals = arg.IndexOf('=');
                installer.Context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
            }
            installer.Context.Parameters["assemblypath"] = path;
            IDictionary state = new Hashtable();
            string step = uninstall ? "Uninstall" : "Install";
            try
            {
                if (uninstall)
                {
                    installer.Uninstall(state);
                }
                else
                {
                    try
                    {
                        installer.Install(state);
                    }
                    catch (Exception)
                    {
                        Console.WriteLine(type.Name + ": Install failed, Rollback");
                        installer.Rollback(state);
                        throw;
                    }
                    step = "Commit";
                    installer.Commit(state);
                }
                Console.WriteLine(type.Name + ": " + (uninstall ? "Uninstall" : "Install and Commit") + " done");
            }
            catch (Exception e)
            {
                Console.WriteLine(type.Name + ": " + step + " ended by " + e);
                return 1;
            }
        }
        return 0;
    }
}
