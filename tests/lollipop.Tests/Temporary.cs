namespace lollipop.Tests;

/// <summary>A folder of its own for one test, deleted with everything in it afterwards.</summary>
public sealed class Temporary : IDisposable {
    public string Path { get; } = Directory.CreateTempSubdirectory("lollipop-").FullName;

    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    public void Dispose() => Directory.Delete(Path, true);
}
