// The tests call the engine's internal classes (the selection rules, the scanner, the pending list) the way the engine joins them.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Dalvonia.Tests")]
// The engine's start (DalvoniaCore.exe, 003 Program.cs) calls its internal CPUModesHandler as the one assembly it was built in.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("DalvoniaCore")]
