// Stand-in for Revit's API: lets the other stand-ins, the host and the tests reach the internal helpers.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("RevitAPIUI")]
[assembly: InternalsVisibleTo("RevitHost")]
[assembly: InternalsVisibleTo("RevitMCP.Tests")]
