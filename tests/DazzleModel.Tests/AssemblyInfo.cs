using Xunit;

// Tests here share the AuthManager service, the shared connection and the trace listeners.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
