namespace DraleTro.Launcher.Sharing;

/// <summary>
/// One file of a <see cref="ShareGroup"/>; its Length adds up into the group's Bytes.
/// </summary>
public sealed record ShareFile(long Length);
