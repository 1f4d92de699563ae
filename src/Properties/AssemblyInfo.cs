using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Tuner.Tests")]
