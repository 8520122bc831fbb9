// The tests reach the add-in's internal rules (licence lease, release checks) directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RevitMCP.Tests")]
