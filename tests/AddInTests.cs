/*
 * xUnit tests that drive CALSTRING through the OfficeStandIn classes: each test loads it with
 * OnConnection and OnRibbonLoad, writes the registry values it reads, then calls ribbon callbacks
 * and checks returned texts, written cells, ribbon invalidations and stored settings. Dialog tests
 * queue an answer on Application.Idle before the call that shows the modal form, and resolver
 * tests reach the private AssemblyResolve handler by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Win32;
using OfficeStandIn;
using ValneRia;
using Xunit;

// The add-in keeps its state in statics for the life of the process, as in Excel: the tests run one
// at a time, each loading the add-in afresh and setting the stored settings that it reads.
public class AddInTests
{
    /// <summary>
    /// Only B1 holds a CALSTRINGASIN formula, so a fill must write cell index 1 and leave A1, A2
    /// and the SUM in B2 alone.
    /// </summary>
    private static readonly string[] SheetLines = { "A1 Name", "B1 =CALSTRINGASIN(A2)", "A2 12.5", "B2 =SUM(A2)" };

    /// <summary>
    /// Follows Excel's startup order, connect then hand over the ribbon UI; the returned objects
    /// let tests count invalidations and change the active workbook. Language 1033 gives the
    /// English texts.
    /// </summary>
    private static (CALSTRING addIn, StandInApplication excel, StandInRibbonUI ribbonUI) Load(int lang = 1033, object activeSheet = null)
    {
        StandInApplication excel = new StandInApplication(lang, activeSheet ?? new StandInWorksheet(SheetLines));
        CALSTRING addIn = new CALSTRING();
        Array custom = new object[0];
        addIn.OnConnection(excel, ext_ConnectMode.ext_cm_Startup, new StandInCOMAddIn(), ref custom);
        StandInRibbonUI ribbonUI = new StandInRibbonUI();
        addIn.OnRibbonLoad(ribbonUI);
        return (addIn, excel, ribbonUI);
    }

    /// <summary>
    /// Writes the same HKCU key the add-in reads; the add-in reads it at call time, so storing
    /// before the callback is enough.
    /// </summary>
    private static void Store(string name, object value)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\ValneRia\CALSTRING"))
        {
            key.SetValue(name, value);
        }
    }

    private static object Stored(string name)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\ValneRia\CALSTRING"))
        {
            return key.GetValue(name);
        }
    }

    /// <summary>Answers the next CommonForm once it is shown, as a user would.</summary>
    private static void Answer(Action<Form> answer)
    {
        // Declared first and assigned afterwards so the handler can unsubscribe itself by
        // reference.
        EventHandler idle = null;
        idle = (sender, e) =>
        {
            // Idle fires once the modal loop of ShowDialog waits for input, so the first visible
            // form is the dialog just shown; unsubscribing before answering keeps one Answer from
            // handling a later dialog.
            Form window = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Visible);
            if (window != null)
            {
                Application.Idle -= idle;
                answer(window);
            }
        };
        Application.Idle += idle;
    }

    /// <summary>
    /// Finds a button by its designer Name; Single throws if there is none or more than one.
    /// </summary>
    private static Button FormButton(Form window, string name) => window.Controls.OfType<Button>().Single(b => b.Name == name);

    private static readonly IRibbonControl Control = new StandInRibbonControl("test");

    #region Library resolver

    private static Assembly Resolve(CALSTRING addIn, string name)
    {
        // The handler is private, so it is invoked by reflection with a ResolveEventArgs carrying
        // the requested full name.
        MethodInfo resolve = typeof(CALSTRING).GetMethod("CurrentDomain_AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Instance);
        return (Assembly)resolve.Invoke(addIn, new object[] { AppDomain.CurrentDomain, new ResolveEventArgs(name) });
    }

    [Fact]
    public void Resolver_ServesEmbeddedLibraryAtItsRedirectVersion()
    {
        CALSTRING addIn = new CALSTRING();

        // An older requested version must yield the embedded assembly at its own version, and
        // asking again by that version must return the very same Assembly object.
        Assembly memory = Resolve(addIn, "System.Memory, Version=4.0.0.0, Culture=neutral, PublicKeyToken=cc7b13ffcd2ddd51");

        Assert.Equal("System.Memory, Version=4.0.1.1, Culture=neutral, PublicKeyToken=cc7b13ffcd2ddd51", memory.FullName);
        Assert.Same(memory, Resolve(addIn, "System.Memory, Version=4.0.1.1, Culture=neutral, PublicKeyToken=cc7b13ffcd2ddd51"));
    }

    [Fact]
    public void Resolver_RefusesVersionsOutsideTheBindingList()
    {
        CALSTRING addIn = new CALSTRING();
        // A first request is made so the refusals below are checked with the library already
        // loaded.
        Resolve(addIn, "System.Memory, Version=4.0.0.0, Culture=neutral, PublicKeyToken=cc7b13ffcd2ddd51");

        // Null tells the runtime the handler cannot supply the assembly: versions it does not map
        // and names not embedded all get null.
        Assert.Null(Resolve(addIn, "System.Memory, Version=4.0.2.0, Culture=neutral, PublicKeyToken=cc7b13ffcd2ddd51"));
        Assert.Null(Resolve(addIn, "System.Runtime.CompilerServices.Unsafe, Version=6.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"));
        Assert.Null(Resolve(addIn, "Not.Embedded, Version=1.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"));
    }

    #endregion

    #region Load, fill, unload

    [Fact]
    public void Load_ServesRibbonAndReachesTheXll()
    {
        // Forced off so the toggle's label text is known.
        Store("AutoAsinExp", 0);
        var (addIn, _, _) = Load();

        Assert.Contains("id=\"CALSTRING_menu\"", addIn.GetCustomUI("Microsoft.Excel.Workbook"));
        Assert.Equal("Auto fill: Off", addIn.CALSTRING_AsinExpToggle_label(Control));
    }

    [Theory]
    [InlineData(true, "Value2")]
    [InlineData(false, "Value")]
    public void Fill_ReentersOnlyCalstringFormulas(bool formula2, string writtenBy)
    {
        StandInWorksheet sheet = new StandInWorksheet(SheetLines, formula2);
        var (addIn, _, _) = Load(activeSheet: sheet);

        addIn.CALSTRING_AsinExp_click(Control);

        // Only the CALSTRINGASIN cell is re-entered, through Value2 when the cells have Formula2
        // and through Value otherwise, and its formula text stays as it was.
        Assert.Equal(new[] { null, writtenBy, null, null }, sheet.Cells.Select(c => c.WrittenBy));
        Assert.Equal("=CALSTRINGASIN(A2)", sheet.Cells[1].Content);
    }

    [Fact]
    public void Fill_LeavesAChartSheetAlone()
    {
        var (addIn, _, _) = Load(activeSheet: new StandInChart());

        // A chart sheet has no used range; the click must return without throwing.
        Assert.Null(Record.Exception(() => addIn.CALSTRING_AsinExp_click(Control)));
    }

    [Fact]
    public void Unload_RunsToItsEndAndLetsTheRibbonGo()
    {
        var (addIn, _, ribbonUI) = Load();
        Array custom = new object[0];

        // After disconnection the ribbon reference is gone, so the toggle's reload must not reach
        // the ribbon and Invalidated stays 0.
        addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        addIn.CALSTRING_AsinExpToggle_click(Control);

        Assert.Equal(0, ribbonUI.Invalidated);
    }

    #endregion

    #region Ribbon

    [Fact]
    public void RibbonXml_NamesPublicCallbacksAndSitsOnTheStoredTab()
    {
        Store("RibbonTab", "TabAddIns");
        var (addIn, _, _) = Load();
        Dictionary<string, Type> returns = new Dictionary<string, Type>
        {
            ["onLoad"] = typeof(void), ["onAction"] = typeof(void), ["getLabel"] = typeof(string),
            ["getSupertip"] = typeof(string), ["getScreentip"] = typeof(string), ["getImage"] = typeof(stdole.IPictureDisp),
            ["getEnabled"] = typeof(bool), ["getVisible"] = typeof(bool),
        };

        XElement ui = XElement.Parse(addIn.GetCustomUI("Microsoft.Excel.Workbook"));

        Assert.Equal("TabAddIns", ui.Descendants().Single(e => e.Name.LocalName == "tab").Attribute("idMso").Value);
        // Collects every on* and get* attribute, including the root's onLoad, so each named
        // callback can be matched to a public CALSTRING method.
        var callbacks = ui.DescendantsAndSelf().Attributes().Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get")).ToList();
        // Every one of CALSTRING's 25 ribbon methods is named, once.
        Assert.Equal(25, callbacks.Select(a => a.Value).Distinct().Count());
        foreach (XAttribute callback in callbacks)
        {
            MethodInfo method = typeof(CALSTRING).GetMethod(callback.Value);
            Assert.True(method != null, callback.Value);
            // Return type by attribute kind from the table above; only onLoad takes an IRibbonUI,
            // all others a single IRibbonControl.
            Assert.Equal(returns[callback.Name.LocalName], method.ReturnType);
            Type parameter = callback.Name.LocalName == "onLoad" ? typeof(IRibbonUI) : typeof(IRibbonControl);
            Assert.Equal(new[] { parameter }, method.GetParameters().Select(p => p.ParameterType));
        }
    }

    [Fact]
    public void Texts_FollowTheUILanguageAndTheToggle()
    {
        Store("AutoAsinExp", 0);
        // 1041 selects the Japanese column of the text table; any other ID, here 1033, gives
        // English.
        var (japanese, _, _) = Load(1041);
        Assert.Equal("自動入力: オフ", japanese.CALSTRING_AsinExpToggle_label(Control));
        Assert.Equal("ボタンの配置", japanese.CALSTRING_button_replace_screentip(Control));

        Store("AutoAsinExp", 1);
        var (english, _, _) = Load(1033);
        Assert.Equal("Auto fill: On", english.CALSTRING_AsinExpToggle_label(Control));
        Assert.Equal("Button placement", english.CALSTRING_button_replace_screentip(Control));
    }

    [Fact]
    public void Icons_EachCallbackFindsItsImage()
    {
        var (addIn, _, _) = Load();
        List<Func<IRibbonControl, stdole.IPictureDisp>> icons = new List<Func<IRibbonControl, stdole.IPictureDisp>>
        {
            addIn.CALSTRING_App_icon, addIn.CALSTRING_AsinExp_icon, addIn.CALSTRING_AsinExpToggle_icon,
        };

        // Mono has no OLE pictures: reaching the conversion means the image was found and read.
        foreach (int on in new[] { 0, 1 })
        {
            // Each icon callback is run under both stored values of the setting.
            Store("AutoAsinExp", on);
            foreach (var icon in icons)
            {
                Assert.Throws<NotImplementedException>(() => icon(Control));
            }
        }
    }

    [Fact]
    public void Toggle_FlipsTheStoredSettingAndReloadsTheRibbon()
    {
        Store("AutoAsinExp", 0);
        var (addIn, _, ribbonUI) = Load();

        addIn.CALSTRING_AsinExpToggle_click(Control);

        // One click writes 1 and invalidates the ribbon once so the label is read again; a second
        // click writes 0.
        Assert.Equal(1, Stored("AutoAsinExp"));
        Assert.Equal(1, ribbonUI.Invalidated);
        Assert.Equal("Auto fill: On", addIn.CALSTRING_AsinExpToggle_label(Control));

        addIn.CALSTRING_AsinExpToggle_click(Control);

        Assert.Equal(0, Stored("AutoAsinExp"));
    }

    [Fact]
    public void Placement_OkMovesTheGroupAndCancelKeepsIt()
    {
        Store("RibbonTab", "TabHome");
        var (addIn, _, _) = Load();
        string question = null;

        // Queued before the call because ShowDialog blocks until the handler clicks a button.
        Answer(window => FormButton(window, "Cancel_Btn").PerformClick());
        addIn.AddIn_button_replace(Control);
        // Cancel leaves the stored tab, so the XML still names TabHome.
        Assert.Contains("idMso=\"TabHome\"", addIn.GetCustomUI(""));

        Answer(window =>
        {
            question = window.Controls.OfType<Label>().Single().Text;
            FormButton(window, "OK_Btn").PerformClick();
        });
        addIn.AddIn_button_replace(Control);

        Assert.Equal("Move the CALSTRING group to the Add-ins tab? It moves from the next start.", question);
        // OK stores TabAddIns, and GetCustomUI reads the setting on each call, so the new tab
        // appears in the XML at once.
        Assert.Contains("idMso=\"TabAddIns\"", addIn.GetCustomUI(""));
    }

    [Fact]
    public void MenuEnabled_WhileExcelHasAnActiveWorkbook()
    {
        var (addIn, excel, _) = Load();

        Assert.True(addIn.EnableAddInMenu(Control));
        excel.ActiveWorkbook = null;
        // With no active workbook the menu callback returns false.
        Assert.False(addIn.EnableAddInMenu(Control));
    }

    #endregion

    #region Licence, activation, website

    [Fact]
    public void Unlicensed_ShowsActivationHidesToolsAndRegistersNoXll()
    {
        var (addIn, excel, _) = Load();

        Assert.True(addIn.VisibleActivationButton(Control));
        Assert.False(addIn.CALSTRING_AsinExpToggle_visible(Control));
        Assert.False(addIn.CALSTRING_AsinExp_visible(Control));
        Assert.Empty((StandInAddIns)excel.AddIns);
    }

    [Fact]
    public void Activation_RefusesTheKeyAndKeepsTheRibbon()
    {
        var (addIn, excel, ribbonUI) = Load();
        string refusal = null;
        DialogResult afterOk = DialogResult.OK;

        Answer(window =>
        {
            // A refused key: OK must leave the dialog open with result None and put the refusal
            // and the ULIC name in the label, after which Cancel closes it.
            window.Controls.OfType<TextBox>().Single().Text = "AAAA-BBBB-CCCC";
            FormButton(window, "OK_Btn").PerformClick();
            // Read straight after the OK click, before Cancel changes the result.
            afterOk = window.DialogResult;
            refusal = window.Controls.OfType<Label>().Single().Text;
            FormButton(window, "Cancel_Btn").PerformClick();
        });
        addIn.ShowActivateWindow(Control);

        Assert.Equal(DialogResult.None, afterOk);
        Assert.Equal("The licence key was refused. (ULIC_INVALID_KEY)", refusal);
        // A refused key changes nothing: no invalidation and no XLL added.
        Assert.Equal(0, ribbonUI.Invalidated);
        Assert.Empty((StandInAddIns)excel.AddIns);
    }

    [Fact]
    public void Website_AddressComesFromTheXll()
    {
        var (addIn, _, _) = Load();
        // A 255-character buffer; GetDomain replaces domain with whatever the native side wrote.
        string domain = new string('\0', 255);

        // With the variable cleared GetDomain reports false, and opening the website must still
        // return without throwing.
        Environment.SetEnvironmentVariable("CALSTRING_DOMAIN", null);
        Assert.False(CALSTRING_Contents.licenseNatives.GetDomain(ref domain, 255));
        addIn.AddIn_url_open(Control);

        Environment.SetEnvironmentVariable("CALSTRING_DOMAIN", "https://www.example.com");
        Assert.True(CALSTRING_Contents.licenseNatives.GetDomain(ref domain, 255));
        Assert.Equal("https://www.example.com", domain);
    }

    #endregion
}
