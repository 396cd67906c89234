// Stand-in for the game client, published as system/l2.exe by the update server stand-in.
// Each start appends its working folder and arguments to l2.args.log next to the exe, then
// exits with the code written in l2.exit beside it (0 when there is none).
using System;
using System.IO;

static class Game
{
    static int Main(string[] args)
    {
        // The launcher may name the exe with a Windows separator ("system\\l2.exe").
        string dir = Path.GetDirectoryName(typeof(Game).Assembly.Location.Replace('\\', '/'));
        File.AppendAllText(Path.Combine(dir, "l2.args.log"),
            Environment.CurrentDirectory + "|" + string.Join(" ", args) + Environment.NewLine);
        string codeFile = Path.Combine(dir, "l2.exit");
        int code;
        return File.Exists(codeFile) && int.TryParse(File.ReadAllText(codeFile).Trim(), out code) ? code : 0;
    }
}
