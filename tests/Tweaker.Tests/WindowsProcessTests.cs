using Tweaker.Windows.Processes;

namespace Tweaker.Tests;

public class WindowsProcessTests
{
    [Fact]
    public void CpuTopology_hybrid_and_performance_sets_follow_the_efficiency_class()
    {
        // Two P-cores with SMT (class 1) and four E-cores (class 0), as GetSystemCpuSetInformation lists them.
        var hybrid = new CpuTopology([
            new(256, 0, 0, 1), new(257, 0, 0, 1), new(258, 0, 2, 1), new(259, 0, 2, 1),
            new(260, 0, 4, 0), new(261, 0, 5, 0), new(262, 0, 6, 0), new(263, 0, 7, 0)]);
        Assert.True(hybrid.IsHybrid);
        Assert.Equal(2, hybrid.PerformanceCores);
        Assert.Equal(4, hybrid.EfficiencyCores);
        Assert.Equal([256u, 257u, 258u, 259u], hybrid.PerformanceSetIds);

        var uniform = new CpuTopology([new(256, 0, 0, 0), new(257, 0, 0, 0), new(258, 0, 1, 0)]);
        Assert.False(uniform.IsHybrid);
        Assert.Equal((2, 0), (uniform.PerformanceCores, uniform.EfficiencyCores));

        // The placeholder the Games page starts with.
        var empty = new CpuTopology([]);
        Assert.False(empty.IsHybrid);
        Assert.Empty(empty.PerformanceSetIds);
    }

    [Fact]
    public void EcoQosState_names_round_trip_as_the_runtime_session_stores_them()
    {
        // RuntimeSession records Before as ToString() and restores with Enum.Parse.
        foreach (var state in new[] { EcoQosState.SystemManaged, EcoQosState.High, EcoQosState.Eco })
            Assert.Equal(state, Enum.Parse<EcoQosState>(state.ToString()));
    }
}
