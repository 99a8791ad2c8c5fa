// Stands in for the game's launcher, a separate program that this repository doesn't hold: started
// by the installer, it notes the folder it was started in, in launcher.log there, and exits.
using System;
using System.IO;

class Launcher
{
    static void Main() { File.AppendAllText("launcher.log", "Launcher started in " + Environment.CurrentDirectory + "\n"); }
}
