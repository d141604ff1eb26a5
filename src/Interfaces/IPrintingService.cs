/*
 * Lists available printer names and supplies an IReport instance.
 */
using System.Collections.Generic;

namespace Reporting.Interfaces;

public interface IPrintingService {
    public List<string> GetPrinters();
    IReport GetReport();
}
