using System.Runtime.CompilerServices;

// The tests reach the internal members the project's own callers use (e.g. OGaltaNiaCheck.GetParsedMacro).
[assembly: InternalsVisibleTo("Dorneno.Tests")]
