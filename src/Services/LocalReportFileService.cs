/*
 * Stores report templates as .frx files on local disk, under a Reports folder with one subfolder
 * per report type. Ids are relative paths such as "documents/invoice.frx", and NormalizeId puts
 * them in canonical form: forward slashes and lowercase. IdToFullPath maps an id back to disk,
 * refusing paths outside the root and falling back to a case-insensitive file match. Listings walk
 * the report types captured at construction and build metadata from file times and sizes, reading
 * bytes only on request. Every write re-reads its entry through FindByIdAsync, and SyncAllAsync
 * makes the folders mirror a given list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Reporting.Interfaces;
using Shared.Data.Entities;
using Shared.Interfaces;

namespace Reporting.Services;

public class LocalReportFileService : IReportFileService
{
    private readonly ILogger<LocalReportFileService> _logger;

    /// <summary>
    /// Captured once at construction; only these type ids are scanned by GetAllAsync and every
    /// listing built on it.
    /// </summary>
    private readonly List<ReportType> _reportTypes;

    /// <summary>
    /// Root for all report files: the Reports folder in PermanentDataDirectory, with one subfolder
    /// per report type id.
    /// </summary>
    private readonly string _reportDirectory;

    private const string _reportExtension = "frx";

    public LocalReportFileService(IAppHelperService appHelperService, ILogger<LocalReportFileService> logger, ReportTypeService reportTypeService)
    {
        _logger = logger;
        _reportDirectory = Path.Combine(appHelperService.PermanentDataDirectory, "Reports");
        _reportTypes = reportTypeService.GetAll();
    }

    /// <summary>
    /// Puts an id in canonical form: forward slashes, trimmed, no leading slash, lowercase. It
    /// rejects blank ids, any "..", and rooted paths. Example: a backslash-led
    /// "Documents\Invoice.frx" becomes "documents/invoice.frx".
    /// </summary>
    private static string NormalizeId(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Invalid id", nameof(id));

        var normalized = id.Replace('\\', '/').Trim();

        // remove leading '/' if present
        if (normalized.StartsWith("/"))
            normalized = normalized.TrimStart('/');

        // prevent traversal
        if (normalized.Contains(".."))
            throw new ArgumentException("Path traversal not allowed", nameof(id));

        // also reject absolute paths like 'C:\...' after replacement
        if (Path.IsPathRooted(normalized))
            throw new ArgumentException("Id must be relative", nameof(id));

        // Ids are lowercased, so on a case-sensitive file system IdToFullPath has to find the real
        // file by a case-insensitive match.
        return normalized.ToLowerInvariant();
    }

    /// <summary>
    /// Maps an id to an absolute path under the report root, with the StartsWith check as a second
    /// guard after NormalizeId. When the exact path is absent but its folder exists, the first file
    /// whose name matches case-insensitively is used, so "documents/invoice.frx" can resolve to
    /// "Invoice.frx". Otherwise the unmatched path is returned and callers check whether it exists.
    /// </summary>
    private string IdToFullPath(string id)
    {
        var normalized = NormalizeId(id).Replace('/', Path.DirectorySeparatorChar);
        var combined = Path.GetFullPath(Path.Combine(_reportDirectory, normalized));
        var rootFull = Path.GetFullPath(_reportDirectory);
        if (!combined.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Resolved path escapes the report root.");
        var directory = Path.GetDirectoryName(combined);
        if (!File.Exists(combined) && Directory.Exists(directory))
            combined = Directory.GetFiles(directory, Path.GetFileName(combined), new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }).FirstOrDefault() ?? combined;
        return combined;
    }

    /// <summary>
    /// Builds metadata only, with no content. Id is the path relative to the root in normalized
    /// form, Name keeps the file's own casing minus the extension, and LastModified is the UTC
    /// write time.
    /// </summary>
    private ReportFile CreateReportFromPath(string filePath, string typeId)
    {
        var id = Path.GetRelativePath(_reportDirectory, filePath);
        var normalized = NormalizeId(id);
        return new ReportFile
        {
            Id = normalized,
            Name = Path.GetFileNameWithoutExtension(filePath),
            ReportTypeId = typeId,
            LastModified = File.GetLastWriteTimeUtc(filePath),
            Size = new FileInfo(filePath).Length,
        };
    }

    /// <summary>
    /// Takes the text before the first '/', e.g. "documents/invoice.frx" gives "documents"; an id
    /// without a slash is returned whole.
    /// </summary>
    private string GetTypeIdFromId(string id)
    {
        int slashIndex = id.IndexOf('/');
        if (slashIndex >= 0) return id.Substring(0, slashIndex);
        return id;
    }

    /// <summary>
    /// Returns null when no file resolves for the id or the type part is blank; bytes are read only
    /// when includeContent is true.
    /// </summary>
    public async Task<ReportFile?> FindByIdAsync(string id, bool includeContent = false)
    {
        var fullPath = IdToFullPath(id);
        if (!File.Exists(fullPath)) return null;
        var typeId = GetTypeIdFromId(NormalizeId(id));
        if (string.IsNullOrWhiteSpace(typeId)) return null;
        var report = CreateReportFromPath(fullPath, typeId);
        if (includeContent)
        {
            await IncludeContent(report);
        }
        return report;
    }

    /// <summary>
    /// Loads the file bytes into Content. A read failure is logged and printed, leaving Content
    /// unchanged instead of throwing.
    /// </summary>
    private async Task IncludeContent(ReportFile reportFile)
    {
        string fullPath = IdToFullPath(reportFile.Id);
        if (File.Exists(fullPath))
        {
            try
            {
                reportFile.Content = await File.ReadAllBytesAsync(fullPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LocalReportFileService.IncludeContent");
                Console.WriteLine($"Error reading file '{fullPath}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Lists without content first and loads bytes only for the entries that pass the filter. The
    /// comparison is strictly greater, and LastModified holds UTC times, so dateTime is compared
    /// against UTC values.
    /// </summary>
    public async Task<List<ReportFile>> GetUpdatedSinceAsync(DateTime dateTime, bool includeContent = false)
    {
        var reports = await GetAllAsync(false);
        var filtered = reports.Where(report => report.LastModified > dateTime).ToList();

        if (includeContent)
        {
            foreach (var report in filtered)
            {
                await IncludeContent(report);
            }
        }

        return filtered;
    }

    /// <summary>
    /// Concatenates per-type listings in the order of the type list; files in folders matching no
    /// known type id are never listed.
    /// </summary>
    public async Task<List<ReportFile>> GetAllAsync(bool includeContent = false)
    {
        var result = new List<ReportFile>();
        foreach (var type in _reportTypes)
        {
            var items = await GetByTypeIdAsync(type.Id, includeContent);
            result.AddRange(items);
        }
        return result;
    }

    /// <summary>
    /// Lists *.frx files directly in the type's folder, without subfolders. A missing folder gives
    /// an empty list. An enumeration error is logged and leaves the list empty, because nothing is
    /// added until ToList completes.
    /// </summary>
    public async Task<List<ReportFile>> GetByTypeIdAsync(string typeId, bool includeContent = false)
    {
        var dir = Path.Combine(_reportDirectory, typeId);
        if (!Directory.Exists(dir)) return [];
        var result = new List<ReportFile>();
        // the file system calls are synchronous inside this async method
        try
        {
            var elements = Directory.GetFiles(dir, $"*.{_reportExtension}")
                                   .Select(file => CreateReportFromPath(file, typeId))
                                   .ToList();
            result.AddRange(elements);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LocalReportFileService.GetByTypeIdAsync");
            Console.WriteLine($"LocalReportFileService.GetByTypeIdAsync: {ex.Message}");
        }
        if (includeContent)
        {
            foreach (var report in result)
            {
                await IncludeContent(report);
            }
        }
        return result;
    }

    /// <summary>
    /// Newest UTC write time across all listed reports, or null when there are none.
    /// </summary>
    public async Task<DateTime?> GetLastUpdatedAt()
    {
        var allItems = await GetAllAsync(false);
        if (allItems.Count == 0)
            return null;
        return allItems.Max(report => report.LastModified);
    }

    /// <summary>
    /// Creates an empty template file and returns its entry re-read from disk. The name check
    /// rejects names holding a directory part: for "a/b", GetFileName gives "b", so it throws.
    /// ReportTypeId is used as given for the folder name.
    /// </summary>
    public async Task<ReportFile> AddAsync(ReportFile reportFile)
    {
        if (Path.GetFileName(reportFile.Name) != reportFile.Name)
            throw new ArgumentException("Invalid report name", nameof(reportFile.Name));
        var filePath = Path.Combine(_reportDirectory, reportFile.ReportTypeId, $"{reportFile.Name}.{_reportExtension}");
        var normalized = NormalizeId(Path.GetRelativePath(_reportDirectory, filePath));
        // An existing file of the same name is truncated to zero bytes.
        CreateEmptyFile(filePath);
        return (await FindByIdAsync(normalized))!;
    }

    /// <summary>
    /// Creates parent folders as needed. A null directory, as for a root path, returns without
    /// creating anything. Any exception is printed and swallowed, so the caller gets no error
    /// signal.
    /// </summary>
    private static void CreateEmptyFile(string filePath)
    {
        Console.WriteLine("CreateEmptyFile - filePath: " + filePath);
        try
        {
            string? directory = Path.GetDirectoryName(filePath);
            Console.WriteLine("CreateEmptyFile - directory: " + directory);
            if (directory == null)
                return;

            if (!Directory.Exists(directory))
            {
                Console.WriteLine("CreateEmptyFile - directory doesnt exist");
                Directory.CreateDirectory(directory);
            }

            // create a 0-byte file, overwriting an existing one
            using (FileStream fs = File.Create(filePath))
            {
                // empty file: nothing is written
            }
        }
        catch (Exception ex)
        {
            // ignore the error and go on
            Console.WriteLine("Error creating file: " + ex.Message);
        }
    }

    /// <summary>
    /// Overwrites the whole file with Content, creating folders if needed. The returned
    /// LastModified comes from the file system at write time, not from the argument.
    /// </summary>
    public async Task<ReportFile> UpdateAsync(ReportFile reportFile)
    {
        if (reportFile.Content == null)
            throw new ArgumentNullException(nameof(reportFile.Content), "Report content cannot be null.");
        var filePath = IdToFullPath(reportFile.Id);
        string? directory = Path.GetDirectoryName(filePath);
        if (directory == null)
            throw new Exception("Diretorio inválido");
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        await File.WriteAllBytesAsync(filePath, reportFile.Content);
        return (await FindByIdAsync(reportFile.Id))!;
    }

    /// <summary>
    /// Copies the file to a new name in the same folder. Content is loaded, so a report whose bytes
    /// cannot be read is refused, but the copy itself comes from disk. Overwrite is false, so an
    /// existing target throws an IOException, which is rethrown wrapped.
    /// </summary>
    public async Task<ReportFile> DuplicateAsync(string id, string reportName)
    {
        var reportFile = await FindByIdAsync(id, true);
        if (reportFile == null)
            throw new Exception($"Report with id {id} was not found");
        if (reportFile.Content == null)
            throw new ArgumentNullException(nameof(reportFile.Content), "Report content cannot be null.");

        var originalPath = IdToFullPath(reportFile.Id);
        var directory = Path.GetDirectoryName(originalPath);
        if (directory == null)
            throw new Exception("Diretorio inválido");

        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var newFileName = $"{reportName}.{_reportExtension}";
        if (Path.GetFileName(newFileName) != newFileName)
            throw new ArgumentException("Invalid report name", nameof(reportName));
        var newFilePath = Path.Combine(directory, newFileName);
        try
        {
            File.Copy(originalPath, newFilePath, false);
            // Stamps the copy with the current local time so its LastModified reflects the
            // duplication rather than the source file.
            var time = DateTime.Now;
            File.SetCreationTime(newFilePath, time);
            File.SetLastWriteTime(newFilePath, time);
            File.SetLastAccessTime(newFilePath, time);
        }
        catch (IOException ex)
        {
            throw new Exception($"Failed to duplicate report: {ex.Message}", ex);
        }

        // Rebuilds the id as type folder plus new file name, e.g. "documents" and "Copy.frx" give
        // "documents/Copy.frx", which FindByIdAsync then lowercases. Path.Combine may insert
        // backslashes, hence the Replace.
        var newReportId = Path.Combine(GetTypeIdFromId(reportFile.Id), newFileName).Replace('\\', '/');
        var newReportFile = await FindByIdAsync(newReportId);
        if (newReportFile == null)
            throw new Exception("Relatorio nao criado");
        return newReportFile;
    }

    /// <summary>
    /// Moves the file to a new name in the same folder without loading content. An existing target
    /// throws, and the IOException is wrapped.
    /// </summary>
    public async Task<ReportFile> RenameAsync(string id, string reportName)
    {
        var reportFile = await FindByIdAsync(id);
        if (reportFile == null)
            throw new Exception($"Report with id {id} was not found");

        var originalPath = IdToFullPath(reportFile.Id);
        var directory = Path.GetDirectoryName(originalPath);
        if (directory == null)
            throw new Exception("Diretorio inválido");

        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var newFileName = $"{reportName}.{_reportExtension}";
        if (Path.GetFileName(newFileName) != newFileName)
            throw new ArgumentException("Invalid report name", nameof(reportName));
        var newFilePath = Path.Combine(directory, newFileName);
        try
        {
            File.Move(originalPath, newFilePath, false);
        }
        catch (IOException ex)
        {
            throw new Exception($"Failed to rename report: {ex.Message}", ex);
        }

        var newReportId = Path.Combine(GetTypeIdFromId(reportFile.Id), newFileName).Replace('\\', '/');
        var newReportFile = await FindByIdAsync(newReportId);
        if (newReportFile == null)
            throw new Exception("Relatorio nao renomeado");
        return newReportFile;
    }

    /// <summary>
    /// A file that is already missing counts as deleted and returns true. A deletion failure is
    /// printed and returns false rather than throwing.
    /// </summary>
    public async Task<bool> DeleteAsync(ReportFile reportFile)
    {
        var filePath = IdToFullPath(reportFile.Id);
        if (!File.Exists(filePath))
            return await Task.FromResult(true);
        try
        {
            File.Delete(filePath);
            return await Task.FromResult(true);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            return await Task.FromResult(false);
        }
    }

    /// <summary>
    /// Writes the incoming content, then copies the incoming LastModified onto the file so
    /// timestamps follow the source rather than the write moment. Creation time is pulled back when
    /// it is later. Example: a file written now with LastModified a week earlier gets that week-old
    /// creation time, keeping creation no later than modification.
    /// </summary>
    public async Task<ReportFile> SyncAsync(ReportFile reportFile)
    {
        if (reportFile.Content == null)
            throw new ArgumentNullException(nameof(reportFile.Content), "Report content cannot be null.");
        var filePath = IdToFullPath(reportFile.Id);
        string? directory = Path.GetDirectoryName(filePath);
        if (directory == null)
            throw new Exception("Diretorio inválido");
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        await File.WriteAllBytesAsync(filePath, reportFile.Content);
        File.SetLastWriteTimeUtc(filePath, reportFile.LastModified);
        var creationTime = File.GetCreationTimeUtc(filePath);
        if (creationTime > reportFile.LastModified)
        {
            File.SetCreationTimeUtc(filePath, reportFile.LastModified);
        }
        return (await FindByIdAsync(reportFile.Id))!;
    }

    /// <summary>
    /// Writes each entry in turn, and an exception stops the loop. The input list is returned as
    /// given, not the re-read entries.
    /// </summary>
    public async Task<List<ReportFile>> SyncManyAsync(List<ReportFile> entities)
    {
        foreach (var entity in entities)
        {
            await SyncAsync(entity);
        }
        return entities;
    }

    /// <summary>
    /// Makes the disk match recordsToSync by Id: files whose id is absent from the list are
    /// deleted, then every listed entry is written via SyncAsync. Current ids are normalized
    /// lowercase and matched ordinally, so incoming ids must be in that form to count as existing.
    /// Returns the listing taken before any change.
    /// </summary>
    public async Task<List<ReportFile>> SyncAllAsync(List<ReportFile> recordsToSync) {
        var currentRecords = await GetAllAsync();
        var currentRecordIds = currentRecords.Select(r => r.Id).ToHashSet();
        var recordsToSyncIds = recordsToSync.Select(r => r.Id).ToHashSet();
        var recordsToAdd = recordsToSync.Where(sync => !currentRecordIds.Contains(sync.Id)).ToList();
        // Adds and updates both go through SyncAsync; the split only makes new entries get written
        // before existing ones.
        var recordsToUpdate = recordsToSync.Where(sync => currentRecordIds.Contains(sync.Id)).ToList();
        var recordsToDelete = currentRecords.Where(current => !recordsToSyncIds.Contains(current.Id)).ToList();
        foreach (var recordToDelete in recordsToDelete) {
            await DeleteAsync(recordToDelete);
        }
        foreach (var recordToAdd in recordsToAdd) {
            await SyncAsync(recordToAdd);
        }
        foreach (var recordToUpdate in recordsToUpdate) {
            await SyncAsync(recordToUpdate);
        }
        return currentRecords;
    }

}
