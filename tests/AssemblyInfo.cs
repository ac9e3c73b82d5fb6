// The stand-in's scene, its frame loop and ServiceProvider are shared by every test.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
