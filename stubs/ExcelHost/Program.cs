// Stand-in for Excel as the add-in's host: creates the stand-in Excel with the active sheet read from
// a file of "address content" lines, loads CALSTRING as Excel would, prints the ribbon that the
// add-in's own XML describes through its callbacks, runs the onAction of each control given by its
// id or by that callback's name, prints the ribbon again and the cells written, then unloads it.
//   ExcelHost.exe [--lang 1041] <sheet> [control id or onAction ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Extensibility;
using OfficeStandIn;
using ValneRia;

public static class Program
{
    public static int Main(string[] args)
    {
        List<string> rest = args.ToList();
        int lang = 1033;
        int langAt = rest.IndexOf("--lang");
        if (langAt >= 0)
        {
            lang = int.Parse(rest[langAt + 1]);
            rest.RemoveRange(langAt, 2);
        }
        if (rest.Count == 0)
        {
            Console.Error.WriteLine("usage: ExcelHost.exe [--lang 1041] <sheet> [control id or onAction ...]");
            return 2;
        }

        StandInWorksheet sheet = new StandInWorksheet(File.ReadAllLines(rest[0]));
        StandInApplication excel = new StandInApplication(lang, sheet);
        CALSTRING addIn = new CALSTRING();
        Array custom = new object[0];
        addIn.OnConnection(excel, ext_ConnectMode.ext_cm_Startup, new StandInCOMAddIn(), ref custom);

        XElement ui = XElement.Parse(addIn.GetCustomUI("Microsoft.Excel.Workbook"));
        StandInRibbonUI ribbonUI = new StandInRibbonUI();
        Call(addIn, (string)ui.Attribute("onLoad"), ribbonUI);
        Console.WriteLine("tab: " + ui.Descendants().First(e => e.Name.LocalName == "tab").Attribute("idMso").Value);
        PrintRibbon(addIn, ui);

        foreach (string id in rest.Skip(1))
        {
            XElement control = ui.Descendants().FirstOrDefault(e => (string)e.Attribute("id") == id || (string)e.Attribute("onAction") == id);
            Console.WriteLine("> " + id + ": " + (control == null ? "no such control" : Call(addIn, (string)control.Attribute("onAction"), new StandInRibbonControl(id))));
            Console.WriteLine("ribbon invalidated " + ribbonUI.Invalidated + " time(s)");
            PrintRibbon(addIn, ui);
        }

        foreach (StandInCell cell in sheet.Cells.Where(c => c.WrittenBy != null))
        {
            Console.WriteLine("written " + cell.Address + " by " + cell.WrittenBy + ": " + cell.Content);
        }

        addIn.OnBeginShutdown(ref custom);
        addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        Console.WriteLine("unloaded");
        return 0;
    }

    private static void PrintRibbon(CALSTRING addIn, XElement ui)
    {
        string[] callbacks = { "label", "screentip", "supertip", "visible", "enabled", "image" };
        foreach (XElement control in ui.Descendants().Where(e => e.Attribute("id") != null))
        {
            string id = (string)control.Attribute("id");
            string line = id;
            foreach (string name in callbacks)
            {
                string callback = (string)control.Attribute("get" + char.ToUpper(name[0]) + name.Substring(1));
                string text = callback == null ? (string)control.Attribute(name) : Call(addIn, callback, new StandInRibbonControl(id));
                line += text == null ? "" : " | " + name + "=" + text;
            }
            Console.WriteLine(line);
        }
        return;
    }

    /// <summary>Calls a callback by name, as Excel does, and tells its outcome.</summary>
    private static string Call(CALSTRING addIn, string callback, object argument)
    {
        try
        {
            object result = typeof(CALSTRING).GetMethod(callback).Invoke(addIn, new[] { argument });
            return result == null ? "done" : result.ToString();
        }
        catch (TargetInvocationException e)
        {
            return e.InnerException.GetType().Name + ": " + e.InnerException.Message;
        }
    }
}
