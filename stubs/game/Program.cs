// Stand-in for the game client CALMETO.exe: writes the arguments it was started with, one a line,
// into args.txt in its working folder, and exits.
using System.IO;

File.WriteAllLines("args.txt", args);
