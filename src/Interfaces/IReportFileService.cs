/*
 * Contract for storing and retrieving report template files (ReportFile). It covers lookup by id,
 * by type or by modification time, with file bytes loaded only when includeContent is set. It also
 * has add, update, rename, duplicate and delete operations, plus sync methods that write entries
 * carrying their own content. LocalReportFileService implements it on the local disk.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Data.Entities;

namespace Reporting.Interfaces;
public interface IReportFileService
{
    public Task<ReportFile?> FindByIdAsync(string id, bool includeContent = false);
    public Task<List<ReportFile>> GetUpdatedSinceAsync(DateTime dateTime, bool includeContent = false);
    public Task<List<ReportFile>> GetAllAsync(bool includeContent = false);
    public Task<List<ReportFile>> GetByTypeIdAsync(string typeId, bool includeContent = false);
    public Task<DateTime?> GetLastUpdatedAt();
    public Task<ReportFile> AddAsync(ReportFile reportFile);
    public Task<ReportFile> UpdateAsync(ReportFile reportFile);
    public Task<ReportFile> RenameAsync(string id, string newName);
    public Task<ReportFile> DuplicateAsync(string id, string newName);
    public Task<bool> DeleteAsync(ReportFile reportFile);
    public Task<List<ReportFile>> SyncManyAsync(List<ReportFile> entities);
    public Task<List<ReportFile>> SyncAllAsync(List<ReportFile> recordsToSync);
}
