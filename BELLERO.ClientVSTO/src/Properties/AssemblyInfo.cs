using System.Runtime.CompilerServices;

// The tests reach the add-in's internal rules (Parser, Functions, MetadataUtil).
[assembly: InternalsVisibleTo("BELLERO.Tests")]
[assembly: InternalsVisibleTo("BELLERO.AddinTests")]
