using Xunit;

// A container built while another test generates a proxy would scan a proxy type not yet complete.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
