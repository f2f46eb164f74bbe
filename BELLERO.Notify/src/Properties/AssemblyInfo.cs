using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("BELLERO.Tests")]
