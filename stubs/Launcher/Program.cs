// Stand-in for the launcher executable that the patcher starts (Launcher/SteelSwarmApocalypse_launcher.exe).
// The real launcher is a host program outside this project; this one writes the arguments it was started
// with into launcher-args.txt beside itself, then exits.
using System.IO;
using System.Reflection;

namespace Launcher
{
    static class Program
    {
        static void Main(string[] args)
        {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            File.WriteAllText(Path.Combine(folder, "launcher-args.txt"), string.Join(" ", args));
        }
    }
}
