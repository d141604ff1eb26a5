/*
 * Supplies a fixed set of five report types whose ids double as folder names for
 * LocalReportFileService. Lazy builds the list on first use, and every call returns that same
 * instance, so a change by one caller is seen by all.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Data.Entities;

namespace Reporting.Services;

public class ReportTypeService
{
    public Task<List<ReportType>> GetAllAsync()
    {
        return Task.FromResult(GetAll());
    }

    public List<ReportType> GetAll()
    {
        return _all.Value;
    }

    private readonly Lazy<List<ReportType>> _all = new(() => [
            new ReportType {Id = "documents", Name = "Documentos"},
            new ReportType {Id = "productlabellist", Name = "Listagens Etiquetas de Produto"},
            new ReportType {Id = "palletlabels", Name = "Etiquetas de Palete"},
            new ReportType {Id = "packaginglabels", Name = "Etiquetas de Embalagens"},
            new ReportType {Id = "productlabels", Name = "Etiquetas de Produto"},
        ]);
}
