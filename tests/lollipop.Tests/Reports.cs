namespace lollipop.Tests;

/// <summary>Keeps every progress report at once, on the thread that made it.</summary>
internal sealed class Reports : IProgress<InstallProgress> {
    internal readonly List<InstallProgress> All = [];

    public void Report(InstallProgress value) {
        lock (All) All.Add(value);
    }
}
