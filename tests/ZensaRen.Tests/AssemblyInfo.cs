// The tests share process-wide state (environment folders, the stand-in's pending external events, the MCP pipe).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
