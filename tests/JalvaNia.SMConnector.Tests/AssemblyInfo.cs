using Xunit;

// The jobs share the static log, the PRTG handler and the stand-in servers.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
