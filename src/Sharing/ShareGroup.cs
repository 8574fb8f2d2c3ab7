/*
 * Groups a labelled, selectable list of files with extra settings, and totals the files' sizes.
 */
namespace DraleTro.Launcher.Sharing;

using System.Collections.Generic;
using System.Linq;

public sealed record ShareGroup(
    string Id,
    string Label,
    bool Selected,
    IReadOnlyList<ShareFile> Files)
{
    /// <summary>
    /// Re-summed from each file's Length on every read; an empty Files list gives 0.
    /// </summary>
    public long Bytes { get => Files.Sum(file => file.Length); }
    public required string Set { get; init; }
    public IReadOnlyList<string> Mods { get; init; }
    public bool Mirror { get; init; }
}
