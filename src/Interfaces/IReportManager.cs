/*
 * Entry points for running a ReportFile: print or preview to a named printer with a copy count, or
 * open a designer. Each is fed data sources keyed by name, and Design also takes a ReportFile
 * callback and a read-only flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Data.Entities;

namespace Reporting.Interfaces;
public interface IReportManager
{
    void Init();
    Task Print(ReportFile reportFile, string printer, int numCopies, Dictionary<string, IEnumerable> data);
    Task Preview(ReportFile reportFile, string printer, int numCopies, Dictionary<string, IEnumerable> data);
    Task<bool> Design(ReportFile reportFile, Dictionary<string, IEnumerable> data, Func<ReportFile, Task> callback, bool isReadonly = false);
}
