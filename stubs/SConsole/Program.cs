// Stand-in for SConsole.exe, the main program of Seven Console, which is not part of this project:
// it writes the arguments it got to started.txt beside itself and ends.
using System;
using System.IO;

File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt"), string.Join(" ", args));
