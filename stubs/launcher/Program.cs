// Stand-in for RenvaLiaLauncher.exe, the WPF launcher that is not part of this code and cannot
// run here. The setup installs and starts it; it only writes the arguments it was started with,
// one a line, to launcher-arguments.txt beside itself.
using System.IO;
using System.Reflection;

internal static class Program
{
    private static void Main(string[] args)
    {
        string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        File.WriteAllLines(Path.Combine(directory, "launcher-arguments.txt"), args);
    }
}
