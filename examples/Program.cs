// Runs the updater as the main program does: UpdaterExample.exe <current version> <base URL>...
using System;
using System.Linq;
using Updater;

new AppUpdater(args.Skip(1).ToArray(), int.Parse(args[0])).Start();
Console.WriteLine("Checking for updates in 3 s; press Enter to quit.");
Console.ReadLine();
