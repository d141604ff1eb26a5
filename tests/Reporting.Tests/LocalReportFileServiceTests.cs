/*
 * Checks LocalReportFileService against a real folder on disk, giving each test its own random
 * temp folder that is deleted afterwards. Tests create reports through SaveAsync, which pairs
 * AddAsync with UpdateAsync. They then assert on both the returned ReportFile and the files under
 * Reports/<type>/<name>.frx. Together they pin down the id format, loading content on request,
 * listing and time queries, rename, duplicate, delete, both sync modes and the errors raised for
 * bad input.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Reporting.Interfaces;
using Reporting.Services;
using Shared.Data.Entities;
using Shared.Interfaces;
using Xunit;

namespace Reporting.Tests;

public class LocalReportFileServiceTests : IDisposable
{
    /// <summary>
    /// A positional record supplies PermanentDataDirectory through its generated property.
    /// </summary>
    private record FolderAppHelperService(string PermanentDataDirectory) : IAppHelperService;

    /// <summary>
    /// xUnit creates a new instance per test, so tests never see each other's files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    private readonly IReportFileService _service;

    public LocalReportFileServiceTests()
    {
        _service = new LocalReportFileService(new FolderAppHelperService(_folder), NullLogger<LocalReportFileService>.Instance, new ReportTypeService());
    }

    public void Dispose()
    {
        // The folder exists only if a test wrote something, so it is checked first; deletion is
        // recursive to remove the type subfolders too.
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Mirrors the on-disk layout the service is expected to use, so tests can check files
    /// directly.
    /// </summary>
    private string ReportPath(string typeId, string fileName) => Path.Combine(_folder, "Reports", typeId, fileName);

    /// <summary>
    /// Two calls are needed because AddAsync only creates an empty report; UpdateAsync then writes
    /// the UTF-8 content and returns the refreshed size and time.
    /// </summary>
    private async Task<ReportFile> SaveAsync(string typeId, string name, string content)
    {
        var report = await _service.AddAsync(new ReportFile { Name = name, ReportTypeId = typeId });
        report.Content = Encoding.UTF8.GetBytes(content);
        return await _service.UpdateAsync(report);
    }

    [Fact]
    public async Task ListsTheFiveReportTypes()
    {
        var types = await new ReportTypeService().GetAllAsync();
        // This compares sequences, so the five ids must come back in exactly this order.
        Assert.Equal(["documents", "productlabellist", "palletlabels", "packaginglabels", "productlabels"], types.Select(t => t.Id));
    }

    [Fact]
    public async Task AddCreatesAnEmptyReportInItsTypeFolder()
    {
        var report = await _service.AddAsync(new ReportFile { Name = "invoice", ReportTypeId = "documents" });
        // Ids take the form type/name.frx with a forward slash.
        Assert.Equal("documents/invoice.frx", report.Id);
        Assert.Equal("invoice", report.Name);
        Assert.Equal("documents", report.ReportTypeId);
        Assert.Equal(0, report.Size);
        Assert.True(File.Exists(ReportPath("documents", "invoice.frx")));
        // xUnit's ThrowsAsync matches the exact type, so a derived exception would fail here; the
        // next check shows a refused name leaves no subfolder behind.
        await Assert.ThrowsAsync<ArgumentException>(() => _service.AddAsync(new ReportFile { Name = "2025/invoice", ReportTypeId = "documents" }));
        Assert.False(Directory.Exists(ReportPath("documents", "2025")));
    }

    [Fact]
    public async Task UpdateSavesContentThatFindReturnsOnlyWhenAsked()
    {
        var saved = await SaveAsync("documents", "invoice", "<Report/>");
        // "<Report/>" is 9 ASCII characters, so 9 UTF-8 bytes.
        Assert.Equal(9, saved.Size);
        var withContent = await _service.FindByIdAsync("documents/invoice.frx", true);
        Assert.Equal("<Report/>", Encoding.UTF8.GetString(withContent!.Content!));
        var withoutContent = await _service.FindByIdAsync("documents/invoice.frx");
        Assert.Null(withoutContent!.Content);
        // A backslash separator is accepted and resolves to the same report.
        Assert.Equal("documents", (await _service.FindByIdAsync("documents\\invoice.frx"))!.ReportTypeId);
        // An unknown id yields null rather than an exception.
        Assert.Null(await _service.FindByIdAsync("documents/missing.frx"));
    }

    [Fact]
    public async Task ListsAllReportsOrOneTypesAndOnlyFrxFiles()
    {
        await SaveAsync("documents", "invoice", "a");
        await SaveAsync("palletlabels", "pallet", "b");
        // A non-.frx file in a type folder must be left out of listings.
        File.WriteAllText(ReportPath("documents", "notes.txt"), "not a report");
        var all = await _service.GetAllAsync(true);
        // Sorting keeps the check independent of the order files are enumerated.
        Assert.Equal(["documents/invoice.frx", "palletlabels/pallet.frx"], all.Select(r => r.Id).Order());
        Assert.All(all, r => Assert.NotNull(r.Content));
        Assert.Equal("documents/invoice.frx", Assert.Single(await _service.GetByTypeIdAsync("documents")).Id);
        // A type with no reports yields an empty list, not an error.
        Assert.Empty(await _service.GetByTypeIdAsync("productlabels"));
    }

    [Fact]
    public async Task TellsWhatChangedSinceATimeAndTheLastChange()
    {
        // With no reports at all, the last change is null.
        Assert.Null(await _service.GetLastUpdatedAt());
        await SaveAsync("documents", "old", "a");
        // Backdating this file to 2024 puts it before the 2025 cutoff while the report saved just
        // now falls after it, so exactly one match is expected.
        File.SetLastWriteTimeUtc(ReportPath("documents", "old.frx"), new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        var recent = await SaveAsync("documents", "recent", "b");
        var changed = await _service.GetUpdatedSinceAsync(new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc), true);
        Assert.Equal("documents/recent.frx", Assert.Single(changed).Id);
        Assert.NotNull(changed[0].Content);
        // The last change is the newest file time among all reports, here the one just saved.
        Assert.Equal(recent.LastModified, await _service.GetLastUpdatedAt());
    }

    [Fact]
    public async Task RenameMovesTheFile()
    {
        await SaveAsync("documents", "invoice", "a");
        var renamed = await _service.RenameAsync("documents/invoice.frx", "receipt");
        Assert.Equal("documents/receipt.frx", renamed.Id);
        Assert.False(File.Exists(ReportPath("documents", "invoice.frx")));
        Assert.True(File.Exists(ReportPath("documents", "receipt.frx")));
        // A name containing a slash is refused and the existing file stays in place.
        await Assert.ThrowsAsync<ArgumentException>(() => _service.RenameAsync("documents/receipt.frx", "2025/receipt"));
        Assert.True(File.Exists(ReportPath("documents", "receipt.frx")));
    }

    [Fact]
    public async Task DuplicateCopiesContentAndRefusesAnExistingName()
    {
        await SaveAsync("documents", "invoice", "<Report/>");
        var copy = await _service.DuplicateAsync("documents/invoice.frx", "invoice copy");
        Assert.Equal("documents/invoice copy.frx", copy.Id);
        Assert.Equal("<Report/>", File.ReadAllText(ReportPath("documents", "invoice copy.frx")));
        // Since ThrowsAsync matches the exact type, the service must raise System.Exception itself
        // when the target name is taken.
        await Assert.ThrowsAsync<Exception>(() => _service.DuplicateAsync("documents/invoice.frx", "invoice copy"));
        await Assert.ThrowsAsync<ArgumentException>(() => _service.DuplicateAsync("documents/invoice.frx", "2025/invoice"));
    }

    [Fact]
    public async Task DeleteRemovesTheFile()
    {
        var report = await SaveAsync("documents", "invoice", "a");
        Assert.True(await _service.DeleteAsync(report));
        Assert.False(File.Exists(ReportPath("documents", "invoice.frx")));
        // After deletion a lookup returns null, as for an id that never existed.
        Assert.Null(await _service.FindByIdAsync(report.Id));
    }

    [Fact]
    public async Task SyncManyWritesContentAndKeepsLastModified()
    {
        var time = new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // SyncManyAsync writes the given content and sets the file time from LastModified rather
        // than leaving the write time.
        await _service.SyncManyAsync([new ReportFile { Id = "palletlabels/pallet.frx", Name = "pallet", ReportTypeId = "palletlabels", Content = Encoding.UTF8.GetBytes("<Report/>"), LastModified = time }]);
        var found = await _service.FindByIdAsync("palletlabels/pallet.frx", true);
        Assert.Equal(time, found!.LastModified);
        Assert.Equal("<Report/>", Encoding.UTF8.GetString(found.Content!));
    }

    [Fact]
    public async Task SyncAllAddsUpdatesAndDeletes()
    {
        await SaveAsync("documents", "fatura", "old");
        await SaveAsync("documents", "old", "gone");
        var time = new DateTime(2025, 1, 2, 0, 0, 0, DateTimeKind.Utc);
        // The list describes the complete wanted state: fatura is overwritten, palete is created
        // in a new type folder, and old, absent from the list, must be deleted.
        await _service.SyncAllAsync([
            new ReportFile { Id = "documents/fatura.frx", Name = "fatura", ReportTypeId = "documents", Content = Encoding.UTF8.GetBytes("new"), LastModified = time },
            new ReportFile { Id = "palletlabels/palete.frx", Name = "palete", ReportTypeId = "palletlabels", Content = Encoding.UTF8.GetBytes("added"), LastModified = time },
        ]);
        Assert.Equal("new", File.ReadAllText(ReportPath("documents", "fatura.frx")));
        // The file's write time is set to the supplied LastModified.
        Assert.Equal(time, File.GetLastWriteTimeUtc(ReportPath("documents", "fatura.frx")));
        Assert.Equal("added", File.ReadAllText(ReportPath("palletlabels", "palete.frx")));
        Assert.False(File.Exists(ReportPath("documents", "old.frx")));
    }

    [Fact]
    public async Task RefusesBadIdsMissingContentAndMissingReports()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => _service.FindByIdAsync(" "));
        // Ids that climb out of the reports folder through .. segments are refused.
        await Assert.ThrowsAsync<ArgumentException>(() => _service.FindByIdAsync("documents/../../secret.frx"));
        // Updating without Content throws ArgumentNullException, the one case here where that
        // derived type is expected.
        await Assert.ThrowsAsync<ArgumentNullException>(() => _service.UpdateAsync(new ReportFile { Id = "documents/invoice.frx" }));
        // Renaming or duplicating a missing report raises plain Exception, whereas FindByIdAsync
        // returns null for one.
        await Assert.ThrowsAsync<Exception>(() => _service.RenameAsync("documents/missing.frx", "other"));
        await Assert.ThrowsAsync<Exception>(() => _service.DuplicateAsync("documents/missing.frx", "other"));
    }

    [Fact]
    public async Task ReportsNamedWithCapitalLettersAreFoundRenamedAndDeleted()
    {
        var report = await SaveAsync("documents", "Guia Remessa", "<Report/>");
        // The id is lowercased while Name keeps its capitals, and the report is still found,
        // renamed and deleted through that lowercased id.
        Assert.Equal("documents/guia remessa.frx", report.Id);
        Assert.Equal("Guia Remessa", report.Name);
        var found = await _service.FindByIdAsync(report.Id, true);
        Assert.Equal("<Report/>", Encoding.UTF8.GetString(found!.Content!));
        var renamed = await _service.RenameAsync(report.Id, "Guia Transporte");
        // The renamed file on disk keeps the capitals of the new name.
        Assert.True(File.Exists(ReportPath("documents", "Guia Transporte.frx")));
        Assert.True(await _service.DeleteAsync(renamed));
        Assert.False(File.Exists(ReportPath("documents", "Guia Transporte.frx")));
    }
}
