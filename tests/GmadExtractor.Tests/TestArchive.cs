/*
 * Writes a fixed three-file addon in the byte layout that GmadArchive parses, so tests can compare
 * what the library reads and extracts with the constants and data kept here.
 */
using System.IO;
using System.Text;

namespace GmadExtractor.Tests;

/// <summary>
/// Writes GMAD archives for the tests, in the layout that Morten.Gmod.Gmad reads.
/// </summary>
internal static class TestArchive
{
    public const string Name = "Test addon";
    /// <summary>
    /// The newline and the non-ASCII letters check that strings are decoded as UTF-8 and end only
    /// at a zero byte.
    /// </summary>
    public const string Description = "First line.\nSee www.example.com — ünïcode";
    public const string Author = "Someone";

    /// <summary>
    /// logo.png exceeds both the 81,920-byte read buffer and the tests' progress threshold; each of
    /// the other two fits in a single read.
    /// </summary>
    public static readonly (string Name, byte[] Data)[] Files =
    {
        ("lua/autorun/init.lua", Encoding.UTF8.GetBytes("print('init')\n")),
        ("materials/logo.png", Bytes(200_000)),
        ("readme.txt", Encoding.UTF8.GetBytes("Read me.")),
    };

    public static string Write(string path, byte version = 3)
    {
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write(Encoding.ASCII.GetBytes("GMAD"));
        writer.Write(version);
        writer.Write(76561197960287930UL); // Steam id
        writer.Write(1700000000UL); // Timestamp
        if (version > 1)
        {
            WriteString(writer, "content");
            WriteString(writer, "");
        }
        WriteString(writer, Name);
        WriteString(writer, Description);
        WriteString(writer, Author);
        writer.Write(1); // Addon version
        for (int i = 0; i < Files.Length; i++)
        {
            // Any nonzero value starts an entry, because the reader loops until it reads a zero
            // here; the zero written after the loop ends the list.
            writer.Write((uint)i + 1);
            WriteString(writer, Files[i].Name);
            writer.Write((long)Files[i].Data.Length);
            writer.Write(0u); // CRC32, not checked
        }
        writer.Write(0u);
        foreach (var file in Files)
        {
            writer.Write(file.Data);
        }
        writer.Write(0u); // Trailing CRC
        return path;
    }

    public static byte[] Bytes(int count)
    {
        var bytes = new byte[count];
        for (int i = 0; i < count; i++)
        {
            // The pattern repeats but is not constant, so data read from a wrong offset would not
            // match.
            bytes[i] = (byte)(i * 7 % 251);
        }
        return bytes;
    }

    private static void WriteString(BinaryWriter writer, string text)
    {
        writer.Write(Encoding.UTF8.GetBytes(text));
        writer.Write((byte)0);
    }
}
