using Xunit;

// Logger, RegistrySettings and UpdatePaths are process-wide statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
