// The tests call the engine's internal classes (the selection rules, the scanner, the pending list) the way the engine joins them.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Dalvonia.Tests")]
