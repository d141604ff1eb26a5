/*
 * Holds one report's id, display name, type, file time, byte size and optional content.
 */
using System;

namespace Shared.Data.Entities;

public class ReportFile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ReportTypeId { get; set; } = string.Empty;
    public DateTime LastModified { get; set; }
    public long Size { get; set; }
    public byte[]? Content { get; set; }
}
