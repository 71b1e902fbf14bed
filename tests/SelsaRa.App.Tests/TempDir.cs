using System.Text;

namespace SelsaRa.App.Tests;

/// <summary>A temporary folder for one test, deleted with everything in it on Dispose.</summary>
internal sealed class TempDir : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selsara-test-").FullName;

    public string PathOf(string relative) => Path.Combine(Root, relative);

    /// <summary>Writes the text as Latin-1 (one byte a char), creating folders on the way.</summary>
    public string Write(string relative, string text) => Write(relative, Encoding.Latin1.GetBytes(text));

    public string Write(string relative, byte[] bytes)
    {
        var path = PathOf(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
