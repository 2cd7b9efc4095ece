/*
 * A mutable snapshot of a file's path, whether it exists, length and optional last write time.
 */
using System;

namespace NvidiaOverlay.Core;

internal sealed class FileStatus
{
    public string Path { get; set; } = string.Empty;
    public bool Exists { get; set; }
    public long Length { get; set; }
    public DateTime? LastWriteTime { get; set; }
}
