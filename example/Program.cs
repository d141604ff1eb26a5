/*
 * Runs a console walk-through of the report file service against a folder given as the only
 * command-line argument. Main builds a LocalReportFileService over that folder and lists the
 * report types. It then chains add, update, find, duplicate, rename, list, delete and sync calls,
 * printing each result through Show. The guide saved with content is reused: it is found again,
 * duplicated, and passed to SyncAllAsync. The run ends by showing that an id leading out of the
 * folder raises ArgumentException.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Reporting.Interfaces;
using Reporting.Services;
using Shared.Data.Entities;
using Shared.Interfaces;

namespace Reporting.Example;

/// <summary>
/// Supplies the command-line folder as the permanent data directory the service stores reports
/// under.
/// </summary>
public class FolderAppHelperService(string permanentDataDirectory) : IAppHelperService
{
    public string PermanentDataDirectory { get; } = permanentDataDirectory;
}

public static class Program
{
    /// <summary>
    /// The u format prints LastModified as a universal sortable date such as 2025-01-02 00:00:00Z.
    /// </summary>
    private static string Show(ReportFile report) => $"{report.Id} ('{report.Name}', {report.Size} bytes, {report.LastModified:u})";

    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("usage: dotnet run --project example -- <folder>");
            return 1;
        }
        // file times are coarser than the clock: start a second early
        var started = DateTime.UtcNow.AddSeconds(-1);
        var reportTypeService = new ReportTypeService();
        IReportFileService service = new LocalReportFileService(new FolderAppHelperService(args[0]), NullLogger<LocalReportFileService>.Instance, reportTypeService);

        var types = await reportTypeService.GetAllAsync();
        Console.WriteLine($"types: {string.Join(", ", types.Select(t => $"{t.Id} ({t.Name})"))}");

        // Add creates an empty report, so Size prints 0 until UpdateAsync writes content.
        var invoice = await service.AddAsync(new ReportFile { Name = "invoice", ReportTypeId = "documents" });
        Console.WriteLine($"created: {Show(invoice)}");
        var guide = await service.AddAsync(new ReportFile { Name = "Guia Remessa", ReportTypeId = "documents" });
        Console.WriteLine($"created: {Show(guide)}");

        guide.Content = Encoding.UTF8.GetBytes("<Report ReportName=\"Guia Remessa\"/>");
        Console.WriteLine($"saved: {Show(await service.UpdateAsync(guide))}");

        var found = await service.FindByIdAsync(guide.Id, true);
        // The true argument asks for Content to be loaded; without it Content is null and this
        // decode would throw.
        Console.WriteLine($"found: {Show(found!)} content: {Encoding.UTF8.GetString(found!.Content!)}");

        var copy = await service.DuplicateAsync(guide.Id, "Guia Remessa copia");
        Console.WriteLine($"duplicated: {Show(copy)}");
        Console.WriteLine($"renamed: {Show(await service.RenameAsync(copy.Id, "Guia Transporte"))}");

        Console.WriteLine($"all: {string.Join("; ", (await service.GetAllAsync()).Select(Show))}");
        Console.WriteLine($"changed since start: {string.Join("; ", (await service.GetUpdatedSinceAsync(started)).Select(r => r.Id))}");

        Console.WriteLine($"deleted {invoice.Id}: {await service.DeleteAsync(invoice)}");

        var pallet = new ReportFile { Id = "palletlabels/palete.frx", Name = "palete", ReportTypeId = "palletlabels", Content = Encoding.UTF8.GetBytes("<Report/>"), LastModified = new DateTime(2025, 1, 2, 0, 0, 0, DateTimeKind.Utc) };
        // Per the tests, SyncAllAsync also deletes reports absent from the list, so the renamed
        // copy is expected to be gone from the next listing.
        await service.SyncAllAsync([found, pallet]);
        Console.WriteLine($"after sync all: {string.Join("; ", (await service.GetAllAsync()).Select(Show))}");

        Console.WriteLine($"last change: {await service.GetLastUpdatedAt():u}");

        try
        {
            await service.FindByIdAsync("../outside.frx");
        }
        catch (ArgumentException ex)
        {
            Console.WriteLine($"id '../outside.frx' refused: {ex.Message}");
        }
        return 0;
    }
}
