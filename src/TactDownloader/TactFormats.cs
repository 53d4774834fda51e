namespace TactDownloader;

/// <summary>An encoding key and its size.</summary>
public readonly record struct EKeyInfo(byte[] EKey, long Size);

/// <summary>A CASC archive location: data.xxx (<see cref="Archive"/>) at <see cref="Offset"/> for <see cref="Size"/> bytes. Archives up to 1 GB.</summary>
public readonly record struct ArchiveLoc(int Archive, long Offset, int Size);
