using System.Runtime.CompilerServices;

// The engine keeps its state in static services and one data folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaltaNex.Tests;

/// <summary>Points the engine's data folder at a temporary folder before any test touches it.</summary>
internal static class TestData
{
    /// <summary>The temporary folder standing in for LocalApplicationData.</summary>
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "daltanex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void PointDataFolder()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    /// <summary>A fresh empty folder under <see cref="Root"/>.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Root, "t-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>Collects reports as they are made, unlike Progress&lt;T&gt;, which posts them.</summary>
internal sealed class SyncProgress<T>(List<T> into) : IProgress<T>
{
    public void Report(T value) { lock (into) into.Add(value); }
}
