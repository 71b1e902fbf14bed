namespace SelsaRa.App.Models;

/// <summary>
/// One row of a producer's <c>sndsum*.csv</c>: a sound's computer-side identity
/// (size, plus its whole-file and — when the producer shipped one — audio-data
/// SHA-256). <see cref="Producer"/> is stamped by the loader
/// (from the CSV name, e.g. <c>sndsumlex3</c> → <c>lex</c>), since one merged
/// catalog spans every producer's file.
/// </summary>
public sealed record SoundChecksumEntry(
    string Producer,
    string FileName,
    long Size,
    string Sha256,
    string ModifiedAt,
    string? AudioSha256 = null);
