namespace BribeRo.Tests; [Xunit.CollectionDefinition("core", DisableParallelization = true)] public class CoreCollection { }
