/*
 * Runs an Excel COM add-in: OnConnection stores the Excel application and COM add-in objects in
 * static fields, then builds the helper objects in dependency order and tries to load a companion
 * .xll from the Resources folder beside the assembly. Ribbon callbacks answer labels, icons, tips,
 * visibility and clicks through ribbonSetting, using their own method names as resource keys and
 * releasing the control's COM reference first. An automatic-fill flag kept in the registry through
 * ribbonSetting is also pushed to the native SetAutoFill export of that same .xll. OnDisconnection
 * uninstalls the .xll on a background task and releases the remaining COM objects.
 */
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace ValneRia
{


    // ☆Add-inのプロジェクトの元になっている雛形の解説: http://www.atmarkit.co.jp/fdotnet/dotnettips/1034adinoverview/1034adinoverview.html
    public class CALSTRING_Contents
    {
        /// <summary>
        /// Must be assigned before StoreAddInAssemblyInformations runs; OnConnection sets it from
        /// its addIn argument before any Create method.
        /// </summary>
        internal static object addInObject = null;
        internal static System.Type addInType = null;
        /// <summary>
        /// The add-in's runtime type name; every .xll path is built as this name plus ".xll" under
        /// the Resources folder.
        /// </summary>
        internal static string addInName = "";
        internal static bool running64bit = false;
        internal static Assembly assembly = null;
        internal static Microsoft.Office.Interop.Excel.Application xlApp = null;
        internal static COMAddIn AddInInstance = null;
        internal static LanguageSettings languageSettings = null;
        internal static int LanguageID_UI;
        internal static string LanguageISO = "";
        internal static bool hookWnActivate = false;
        /// <summary>
        /// Gates both the .xll loading in ActivateAddIn and the uninstall in DisconnectXll.
        /// </summary>
        internal static bool useXll = true;
        /// <summary>
        /// Cached Excel AddIn for the .xll, found or added once in ActivateAddIn and released in
        /// DisconnectXll.
        /// </summary>
        internal static Microsoft.Office.Interop.Excel.AddIn xll = null;
        internal static nint xlhInstance;


        internal static Xl_DotNetTools xl_DotNetTools;
        internal static LicenseNatives licenseNatives;
        internal static AppLicenseStatus appLicenseStatus;
        internal static ResourceUtil resourceUtil;
        internal static RibbonSetting ribbonSetting;

        internal bool Isdisposed { get; private set; }

        /// <summary>
        /// Both the public Dispose and the finalizer route here; in either case it only records the
        /// flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Isdisposed = true;
            return;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Stops the finalizer from calling Dispose(false) again after an explicit Dispose.
            GC.SuppressFinalize(this);
            return;
        }

        ~CALSTRING_Contents()
        {
            Dispose(disposing: false);
            return;
        }


        /// <summary>
        /// Fills addInType, addInName, running64bit and assembly from the runtime type of
        /// addInObject, so it throws if OnConnection has not stored that object yet.
        /// </summary>
        private void StoreAddInAssemblyInformations()
        {
            if (addInObject == null)
            {
                // ここに入ってくることはないはず
                throw new ApplicationException("Store the addInObject to class property first.");
            }

            addInType = addInObject.GetType();
            addInName = addInType.Name;
            running64bit = Environment.Is64BitProcess;

            // The assembly that defines the add-in type; its Location supplies the folder used for
            // the .xll paths.
            assembly = Assembly.GetAssembly(addInType);

            return;
        }


        /// <summary>
        /// Each Create method fills a missing prerequisite itself, so they tolerate any call order,
        /// though OnConnection calls them in dependency order.
        /// </summary>
        private void CreateResourceUtil()
        {
            if (addInType == null)
            {
                StoreAddInAssemblyInformations();
            }

            resourceUtil = new ResourceUtil(addInType, "Resources");

            return;
        }

        private void CreateXlDotNetTools()
        {
            if (assembly == null)
            {
                StoreAddInAssemblyInformations();
            }

            xl_DotNetTools = new(assembly, xlApp);

            return;
        }

        private void CreateLicenseControl()
        {
            if (xl_DotNetTools == null)
            {
                CreateXlDotNetTools();
            }

            // For an assembly in C:\AddIns and a type named CALSTRING this yields
            // C:\AddIns\Resources\CALSTRING.xll; assembly and addInName are guaranteed set because
            // CreateXlDotNetTools ran first.
            licenseNatives = new(Path.GetDirectoryName(assembly.Location) + @"\Resources\" + addInName + ".xll");
            // ActivateAddIn and LicenseCheck later consult this object for the license state.
            appLicenseStatus = new(licenseNatives, xl_DotNetTools);

            return;
        }

        private void CreateRibbonSetting()
        {
            if (xl_DotNetTools == null)
            {
                CreateXlDotNetTools();
            }

            ribbonSetting = new(xl_DotNetTools);

            return;
        }

        /// <summary>
        /// Signature of the native SetAutoFill export: one bool, no result.
        /// </summary>
        internal delegate void SetAutoFillAsinExp(bool autoFill);
        private UnManagedDll autoFillUmDll = null;

        private SetAutoFillAsinExp? setAutoFillAsinExp = null;

        /// <summary>
        /// Resolves the native export on the first call and caches the delegate; autoFillUmDll must
        /// already be created by CreateUnmanageAddInFuncSetting.
        /// </summary>
        internal void SetAutoFill(bool autoFill)
        {
            if (setAutoFillAsinExp == null)
            {
                setAutoFillAsinExp = autoFillUmDll!.GetProcDelegate<SetAutoFillAsinExp>("SetAutoFill");
            }
            setAutoFillAsinExp(autoFill);

            return;
        }

        /// <summary>
        /// Loads the same .xll path as licenseNatives as an unmanaged library, only once.
        /// </summary>
        private void CreateUnmanageAddInFuncSetting()
        {
            if (autoFillUmDll == null)
            {
                string path = Path.GetDirectoryName(assembly.Location);
                autoFillUmDll = new(path + @"\Resources\" + addInName + ".xll");
            }

            // レジストリから値の読み込み
            GetAutoAsinExp();
        }


        /// <summary>
        /// Setting Connect to false asks Office to unload this COM add-in.
        /// </summary>
        internal void DisconnectIt()
        {
            // 特に後片付けする事がない場合は、下記の即呼び出し。
            AddInInstance.Connect = false;

            return;
        }



        #region "Implementation of IDTExtensibility2 interface"

        /// <summary>
        /// Order matters: the fields are stored first because the Create methods read them, and
        /// CreateUnmanageAddInFuncSetting comes after CreateRibbonSetting because its registry read
        /// goes through ribbonSetting.
        /// </summary>
        public void OnConnection(object application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom, CALSTRING addIn)
        {
            xlApp = (Microsoft.Office.Interop.Excel.Application)application;
            AddInInstance = (COMAddIn)AddInInst;
            addInObject = addIn;

            languageSettings = xlApp.LanguageSettings;
            LanguageID_UI = languageSettings.get_LanguageID(MsoAppLanguageID.msoLanguageIDUI);

            CreateResourceUtil();
            CreateXlDotNetTools();
            CreateLicenseControl();
            CreateRibbonSetting();
            CreateUnmanageAddInFuncSetting();

            // A non-interactive license check followed by loading the .xll; the result is ignored
            // here.
            ActivateAddIn(false);

            return;
        }

        public void OnAddInsUpdate(ref Array custom)
        {

            return;
        }

        public void OnStartupComplete(ref Array custom)
        {
            return;
        }

        public void OnBeginShutdown(ref Array custom)
        {

            return;
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            try
            {
                //DisconnectXll() を同期動作させるとExcelが応答しなくなるのでタスクを使用した
                _ = Task.Run(() => DisconnectXll());
                appLicenseStatus.CloseLicenseRegistryWindow();
                ribbonSetting.OnRibbonUnload();
            }
            finally
            {
                // Runs even if the cleanup above throws; the collect-and-wait pass lets the
                // remaining runtime-callable wrappers be finalized so their Excel references are
                // dropped.
                Xl_DotNetTools.ReleaseOfficeObject(AddInInstance);
                Xl_DotNetTools.ReleaseOfficeObject(xlApp);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            return;
        }

        /// <summary>
        /// Returns the first entry whose Name equals xllName, for example "CALSTRING.xll", or null;
        /// every other entry visited is released, and the caller owns the returned one.
        /// </summary>
        Microsoft.Office.Interop.Excel.AddIn? FindRegisteredAddIn(Microsoft.Office.Interop.Excel.AddIns xlAddIns, string xllName)
        {
            Microsoft.Office.Interop.Excel.AddIn? rtnaddin = null;
            foreach (Microsoft.Office.Interop.Excel.AddIn addin in xlAddIns)
            {
                if (rtnaddin == null && addin.Name == xllName)
                {
                    rtnaddin = addin;
                    break;
                }
                else
                {
                    Xl_DotNetTools.ReleaseOfficeObject(addin);
                }
            }

            return rtnaddin;
        }


        private string XllName
        {
            get
            {
                return addInName + ".xll";
            }
        }

        /// <summary>
        /// Returns false only when the license status is not OK; a failed load shows a dialog and
        /// still returns true, as does useXll being false. InvokeByUser is true only from the
        /// ribbon activation button.
        /// </summary>
        private bool ActivateAddIn(bool InvokeByUser)
        {
            if (appLicenseStatus.GetAppPermStatus(InvokeByUser) != ULIC.ULIC_CONSISTENCY_OK)
            {
                return false;
            }

            if (useXll)
            {
                Microsoft.Office.Interop.Excel.AddIns xlAddIns = xlApp.AddIns;
                try
                {
                    // A previously found or added .xll is reused, so a second activation skips the
                    // lookup.
                    xll = xll ?? FindRegisteredAddIn(xlAddIns, XllName);
                    if (xll == null)
                    {
                        // The path comes from resourceUtil's directory; a missing file raises
                        // FileNotFoundException carrying the file name, which the catch below
                        // displays.
                        string xllpath = resourceUtil.GetDirectoryPath() + @"\Resources\" + XllName;
                        if (!File.Exists(xllpath))
                        {
                            throw new FileNotFoundException(null, XllName);
                        }
                        xll = xlAddIns.Add(xllpath, Type.Missing);
                    }
                    // Toggling Installed off and then on makes Excel load the .xll again even when
                    // it was already installed.
                    xll.Installed = false;
                    xll.Installed = true;

                    return true;
                }
                catch (Exception e)
                {
                    // Any failure shows a modal dialog with the resource directory, a localized
                    // message and the exception text; with Cancel hidden, only confirmation
                    // remains.
                    CommonForm win = new()
                    {
                        Text = xl_DotNetTools.LoadFailMessage("title")
                    };
                    win.Label.Text = resourceUtil.GetDirectoryPath() + "\r\n" + xl_DotNetTools.LoadFailMessage("message") + "\r\n" + e.Message;
                    win.Cancel_Btn.Visible = false;
                    win.ShowDialog();
                    win.Dispose();
                }
                finally
                {
                    // The collection is released on every path, but the xll object is kept in its
                    // field.
                    Xl_DotNetTools.ReleaseOfficeObject(xlAddIns);
                }
            }

            return true;
        }


        /// <summary>
        /// Uninstalls the .xll only if it is installed, then releases its COM reference in every
        /// case; the field itself is left non-null.
        /// </summary>
        private void DisconnectXll()
        {
            if (useXll && xll != null)
            {
                try
                {
                    if (xll.Installed)
                    {
                        xll.Installed = false;
                    }
                }
                finally
                {
                    Xl_DotNetTools.ReleaseOfficeObject(xll);
                }
            }
            return;
        }
        #endregion

        #region "Implementation of IRibbonExtensibility interface"

        public string GetCustomUI(string ribbonID)
        {
            // The same ribbon XML is returned whatever ribbonID asks for.
            return ribbonSetting.GetRibbonUI();
        }

        public void OnRibbonLoad(IRibbonUI ribbonUI)
        {
            // Passes Excel's main window handle along with the ribbon object.
            ribbonSetting.OnRibbonLoad(ribbonUI, (IntPtr)xlApp.Hwnd);
        }


        //◆アドインの基本設定

        public stdole.IPictureDisp CALSTRING_App_icon(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            // GetCurrentMethod()?.Name yields this method's own name, "CALSTRING_App_icon", which
            // is passed as the resource key; the other getters follow the same scheme.
            return ribbonSetting.LoadIcon(control, MethodBase.GetCurrentMethod()?.Name);
        }


        public stdole.IPictureDisp CALSTRING_AsinExpToggle_icon(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            // The key gains "_on" or "_off" from the registry flag, for example
            // "CALSTRING_AsinExpToggle_icon_on"; reading the flag also pushes it to the native
            // side.
            return GetAutoAsinExp() ?
                ribbonSetting.LoadIcon(control, MethodBase.GetCurrentMethod()?.Name + "_on") :
                ribbonSetting.LoadIcon(control, MethodBase.GetCurrentMethod()?.Name + "_off");
        }

        public stdole.IPictureDisp CALSTRING_AsinExp_icon(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return ribbonSetting.LoadIcon(control, MethodBase.GetCurrentMethod()?.Name);
        }








        public string CALSTRING_menu_label(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return ribbonSetting.LoadLabelText(control, MethodBase.GetCurrentMethod()?.Name);
        }

        public string CALSTRING_AsinExpToggle_label(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            // Same on/off key selection as the toggle icon, applied to label text.
            return GetAutoAsinExp() ? 
                ribbonSetting.LoadLabelText(control, MethodBase.GetCurrentMethod()?.Name + "_on") :
                ribbonSetting.LoadLabelText(control, MethodBase.GetCurrentMethod()?.Name + "_off");
        }

        public string CALSTRING_AsinExp_label(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return ribbonSetting.LoadLabelText(control, MethodBase.GetCurrentMethod()?.Name);
        }

        public string CALSTRING_activation_label(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return ribbonSetting.LoadLabelText(control, MethodBase.GetCurrentMethod()?.Name);
        }

        public string CALSTRING_url_label(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return ribbonSetting.LoadLabelText(control, MethodBase.GetCurrentMethod()?.Name);
        }





        public string CALSTRING_menu_supertip(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return ribbonSetting.LoadLabelText(control, MethodBase.GetCurrentMethod()?.Name);
        }

        public string CALSTRING_AsinExpToggle_supertip(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return ribbonSetting.LoadLabelText(control, MethodBase.GetCurrentMethod()?.Name);
        }

        public string CALSTRING_AsinExp_supertip(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return ribbonSetting.LoadLabelText(control, MethodBase.GetCurrentMethod()?.Name);
        }

        public string CALSTRING_activation_supertip(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return ribbonSetting.LoadLabelText(control, MethodBase.GetCurrentMethod()?.Name);
        }

        public string CALSTRING_url_supertip(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return ribbonSetting.LoadLabelText(control, MethodBase.GetCurrentMethod()?.Name);
        }

        //◆アドインメニュー

        public string CALSTRING_button_replace_screentip(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return ribbonSetting.LoadLabelText(control, MethodBase.GetCurrentMethod()?.Name);
        }

        public string CALSTRING_button_replace_supertip(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            return ribbonSetting.LoadLabelText(control, MethodBase.GetCurrentMethod()?.Name);
        }

        public bool EnableAddInMenu(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            // Every add-in menu button shares this enable state.
            return ribbonSetting.IsButtonEnable();
        }

        public bool CALSTRING_AsinExpToggle_visible(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            // The toggle is shown only with a valid license.
            return LicenseCheck(control);
        }

        public bool CALSTRING_AsinExp_visible(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            // The manual fill button appears only when licensed and automatic fill is off, since
            // automatic mode makes it redundant.
            return LicenseCheck(control) && !GetAutoAsinExp();
        }

        public bool VisibleActivationButton(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            // The complement of the two visibility getters above: the activation button appears
            // only while the license is not OK.
            return !LicenseCheck(control);
        }

        public void ShowActivateWindow(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            // The ribbon reloads only on a true result, so getters re-evaluate after activation.
            if (ActivateAddIn(true))
            {
                ribbonSetting.ReloadRibbon();
            }
        }


        public void CALSTRING_AsinExpToggle_click(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            bool autoAsinExp = GetAutoAsinExp();
            // Flips the flag (native side first, then registry) and reloads the ribbon so the
            // toggle's icon, label and the manual button's visibility refresh.
            SetAutoAsinExp(!autoAsinExp);
            ribbonSetting.ReloadRibbon();
        }

        public void CALSTRING_AsinExp_click(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            FillTheAssignmentExpression();
        }



        private bool LicenseCheck(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            // Reports unlicensed when the license objects have not been created yet.
            if (appLicenseStatus is null)
            {
                return false;
            }
            else if (appLicenseStatus.GetULIC() != ULIC.ULIC_CONSISTENCY_OK)
            {
                return false;
            }

            return true;
        }



        public void AddIn_url_open(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            // A 255-character NUL buffer is passed to the native GetDomain; unfilled NULs are
            // stripped afterwards.
            int domain_len = 255;
            string domain = new string('\0', domain_len);

            if (licenseNatives.GetDomain(ref domain, domain_len))
            {
                domain = domain.Replace("\0", "");
                // For an add-in named CALSTRING the appended path is "/addins/calstring/"; the
                // returned Process is disposed at once and not waited on.
                using (Process.Start(domain + "/addins/" + addInName.ToLower() + @"/"))
                {
                }
            }
            return;
        }


        public void AddIn_button_replace(IRibbonControl control)
        {
            Xl_DotNetTools.ReleaseOfficeObject(control);
            ribbonSetting.Place_Ask();
        }




        /// <summary>
        /// Re-enters every formula on the active worksheet that contains "CALSTRINGASIN"; chart and
        /// other sheet types are skipped.
        /// </summary>
        public void FillTheAssignmentExpression()
        {
            var activeSheet = xlApp.ActiveSheet;
            // The late-bound sheet's Type is compared as int against the worksheet enum value.
            if ((int)activeSheet.Type == (int)Microsoft.Office.Interop.Excel.XlSheetType.xlWorksheet)
            {
                // Native automatic fill is switched on for the loop and switched off in the
                // finally, even if the loop throws; a never-resolved delegate makes both calls
                // no-ops.
                setAutoFillAsinExp?.Invoke(true);

                var xlws = activeSheet as Microsoft.Office.Interop.Excel.Worksheet;
                var xlra = xlws!.UsedRange;

                string formula = "";
                try
                {
                    foreach (Microsoft.Office.Interop.Excel.Range xlcell in xlra)
                    {
                        try
                        {
                            // Formula2 is read through dynamic; writing the formula text back to
                            // Value2 re-enters it in the cell.
                            formula = ((dynamic)xlcell).Formula2;
                            if (formula.Contains("CALSTRINGASIN"))
                            {
                                xlcell.Value2 = formula;
                            }
                        }
                        catch(Exception)
                        {
                            // If Formula2 is unavailable or throws, the classic Formula and Value
                            // properties are used instead.
                            formula = xlcell.Formula;
                            if (formula.Contains("CALSTRINGASIN"))
                            {
                                xlcell.Value = formula;
                            }
                        }

                    }
                }
                finally
                {
                    Xl_DotNetTools.ReleaseOfficeObject(xlws);
                    Xl_DotNetTools.ReleaseOfficeObject(xlra);

                    setAutoFillAsinExp?.Invoke(false);
                }
            }

            // Released whatever the sheet type was.
            Xl_DotNetTools.ReleaseOfficeObject(activeSheet);
        }






        /// <summary>
        /// Reads the registry flag and pushes it to the native side on every call, so each ribbon
        /// getter that asks also resynchronizes the .xll.
        /// </summary>
        internal bool GetAutoAsinExp()
        {
            bool ret = ribbonSetting.GetAutoAsinExpRegVal();
            SetAutoFill(ret);
            return ret;
        }

        internal void SetAutoAsinExp(bool autoAsin)
        {
            // The native side is updated before the registry value is written.
            SetAutoFill(autoAsin);
            ribbonSetting.SetAutoAsinExpRegVal(autoAsin);
        }
        #endregion
    }
}
