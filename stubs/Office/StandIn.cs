// Stand-in Excel objects for the host (stubs/ExcelHost) and the tests: the application, its add-ins,
// a worksheet read from "A1 content" lines, a chart sheet, the ribbon UI and control, the COMAddIn
// and the language settings. Cells remember which property re-entered them.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

namespace OfficeStandIn
{
    public class StandInApplication : Application, LanguageSettings
    {
        private readonly int languageIdUI;

        public StandInApplication(int languageIdUI, object activeSheet)
        {
            this.languageIdUI = languageIdUI;
            ActiveSheet = activeSheet;
        }

        public AddIns AddIns { get; } = new StandInAddIns();
        public dynamic ActiveSheet { get; set; }
        public Workbook ActiveWorkbook { get; set; } = new StandInWorkbook();
        public int Hwnd => 1;
        public LanguageSettings LanguageSettings => this;

        public int get_LanguageID(MsoAppLanguageID Id) => languageIdUI;
    }

    public class StandInAddIns : List<AddIn>, AddIns
    {
        public AddIn Add(string Filename, object CopyFile)
        {
            AddIn addIn = new StandInAddIn { Name = Path.GetFileName(Filename.Replace('\\', '/')) };
            Add(addIn);
            return addIn;
        }
    }

    public class StandInAddIn : AddIn
    {
        public string Name { get; set; }
        public bool Installed { get; set; }
    }

    public class StandInWorkbook : Workbook
    {
    }

    public class StandInCOMAddIn : COMAddIn
    {
        public bool Connect { get; set; } = true;
    }

    public class StandInRibbonUI : IRibbonUI
    {
        public int Invalidated { get; private set; }

        public void Invalidate() => Invalidated++;
    }

    public class StandInRibbonControl : IRibbonControl
    {
        public StandInRibbonControl(string id) => Id = id;

        public string Id { get; }
    }

    public class StandInChart
    {
        public XlSheetType Type => XlSheetType.xlChart;
    }

    /// <summary>A worksheet whose used range holds one cell per "address content" line.
    /// Without formula2 the cells lack Formula2, as in Excel before dynamic arrays.</summary>
    public class StandInWorksheet : Worksheet
    {
        public StandInWorksheet(IEnumerable<string> lines, bool formula2 = true)
        {
            foreach (string line in lines.Where(l => l.Trim() != ""))
            {
                string[] parts = line.Split(new[] { ' ' }, 2);
                StandInCell cell = formula2 ? new StandInFormula2Cell() : new StandInCell();
                cell.Address = parts[0];
                cell.Content = parts.Length > 1 ? parts[1] : "";
                Cells.Add(cell);
            }
            UsedRange = new StandInCell { Cells = Cells };
        }

        public List<StandInCell> Cells { get; } = new List<StandInCell>();
        public XlSheetType Type => XlSheetType.xlWorksheet;
        public Range UsedRange { get; }
    }

    /// <summary>One cell, or a range when Cells is set.</summary>
    public class StandInCell : Range
    {
        public List<StandInCell> Cells { get; set; }
        public string Address { get; set; }
        public string Content { get; set; }
        /// <summary>"Value" or "Value2" once the add-in has written the cell.</summary>
        public string WrittenBy { get; private set; }

        public Range Rows => this;
        public Range Columns => this;
        public dynamic Formula => Content;
        public dynamic Value { get => Content; set => Write("Value", value); }
        public dynamic Value2 { get => Content; set => Write("Value2", value); }

        public IEnumerator GetEnumerator() => (Cells ?? new List<StandInCell> { this }).GetEnumerator();

        private void Write(string property, object value)
        {
            Content = value.ToString();
            WrittenBy = property;
        }
    }

    public class StandInFormula2Cell : StandInCell
    {
        public dynamic Formula2 => Content;
    }
}
