// Stand-in for the game FFG.exe: records in ffg-started.txt of its working folder that it was started.
using System;
using System.IO;

internal static class Game
{
    private static void Main()
    {
        File.AppendAllText("ffg-started.txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine);
        Console.WriteLine("FFG.exe started in " + Directory.GetCurrentDirectory());
    }
}
