// Stand-in for RemoteRelayControl.exe, the product's relay that the installer (010) and the deploy
// UI (003) download and start: prints its arguments (one that holds a space in quotes) and exits with
// 20000, as the real relay does on success (Linux keeps the low 8 bits of an exit code, so 20000
// arrives as 32 there). With -aproSlientRemove it removes itself, as the real relay does.
using System;
using System.IO;
using System.Linq;

class Program
{
    static int Main(string[] args)
    {
        Console.WriteLine("RemoteRelayControl " + string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)));
        if (args.Contains("-aproSlientRemove"))
        {
            File.Delete(typeof(Program).Assembly.Location);
        }
        return 20000;
    }
}
