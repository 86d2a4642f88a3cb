using System;
using System.IO;
using System.Text;
using Intel.WebStorage;

// Puts a file into the AMT web storage at 127.0.0.1 (the stand-in in stubs/WebStorageServer),
// lists the directory, gets the file back and deletes it.
class Program
{
    static void Main(string[] args)
    {
        string file = Path.Combine(Path.GetTempPath(), "hello.htm");
        File.WriteAllText(file, "<html><body>Hello from web storage</body></html>");
        WebStorageConnection connection = new WebStorageConnection("127.0.0.1", "admin", "P@ssw0rd", false);

        connection.Put(file, "mydir", "pages", "Hello page");
        Console.WriteLine("put " + file + " into mydir/pages");
        Console.WriteLine("list: " + connection.GetContent("mydir", "pages"));
        Console.WriteLine("get: " + Encoding.UTF8.GetString(connection.Get("mydir", "pages", "hello.htm")));
        connection.Delete("mydir", "pages", "hello.htm");
        Console.WriteLine("deleted; list: " + connection.GetContent(null, null));
    }
}
