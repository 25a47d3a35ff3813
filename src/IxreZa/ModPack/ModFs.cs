using System.IO.Compression;

namespace IxreZa.ModPack;

/// <summary>Effect and mod pack container: a zip archive read whole into memory.</summary>
public class ModFs
{
    private byte[] _data = [];

    public void Read(string path) => _data = File.ReadAllBytes(path);

    public void ExtractToDirectory(string directory)
    {
        using var archive = new ZipArchive(new MemoryStream(_data), ZipArchiveMode.Read);
        archive.ExtractToDirectory(directory, overwriteFiles: true);
    }
}
