// Test support: one process is one Revit session (one active document, one idle loop, one local MCP
// service, one ExternalEvent queue), so the test classes run one after another.
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
