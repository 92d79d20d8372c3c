// Stand-in for the Excel type library (Microsoft.Office.Interop.Excel): only what the add-in calls.
// Where the embedded interop types give dynamic, so do these.
using System.Collections;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSheetType { xlChart = -4109, xlWorksheet = -4167 }

    public interface Application
    {
        AddIns AddIns { get; }
        dynamic ActiveSheet { get; }
        Workbook ActiveWorkbook { get; }
        int Hwnd { get; }
        LanguageSettings LanguageSettings { get; }
    }

    public interface AddIns : IEnumerable
    {
        AddIn Add(string Filename, object CopyFile);
    }

    public interface AddIn
    {
        string Name { get; }
        bool Installed { get; set; }
    }

    public interface Workbook
    {
    }

    public interface Worksheet
    {
        Range UsedRange { get; }
    }

    public interface Range : IEnumerable
    {
        Range Rows { get; }
        Range Columns { get; }
        dynamic Formula { get; }
        dynamic Value { get; set; }
        dynamic Value2 { get; set; }
    }
}
