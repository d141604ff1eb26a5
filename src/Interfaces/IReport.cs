/*
 * Abstraction over one report: choose a printer and dialog use, register named data, load a file,
 * prepare and print.
 */
using System.Collections;

namespace Reporting.Interfaces;

public interface IReport {
    string Printer { get; set; }
    bool ShowDialog { get; set; }
    void RegisterData(IEnumerable data, string name);
    void Load(string fileName);
    bool Prepare();
    void PrintPrepared();
    void Print();
}
