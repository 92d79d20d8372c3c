/*
 * Supplies the ribbon's XML, icons and texts from embedded resources, keeps the IRibbonUI given on
 * load so the ribbon can be invalidated, and reads and writes per-user settings under one HKCU
 * key. The stored tab is put into the XML each time it is requested, so a change made by Place_Ask
 * shows only when the XML is next read. Icons pass through a nested AxHost subclass to become the
 * OLE picture Office expects.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Excel = Microsoft.Office.Interop.Excel;

namespace ValneRia
{
    /// <summary>
    /// リボンの XML・テキスト・アイコンと、レジストリに保存する設定
    /// </summary>
    internal class RibbonSetting
    {
        private const string regKeyPath = @"Software\ValneRia\CALSTRING";
        private const string tabHome = "TabHome";
        private const string tabAddIns = "TabAddIns";

        private readonly Xl_DotNetTools xl_DotNetTools;
        private IRibbonUI ribbonUI = null;

        public RibbonSetting(Xl_DotNetTools xl_DotNetTools)
        {
            this.xl_DotNetTools = xl_DotNetTools;
            return;
        }

        #region リボン

        /// <summary>
        /// リボンの XML グループは保存されたタブに置く
        /// </summary>
        internal string GetRibbonUI()
        {
            // Ribbon.xml is a composite format string; {0} receives the stored tab name, or
            // TabHome when nothing is stored.
            return string.Format(CALSTRING_Contents.resourceUtil.GetResourceText("Ribbon.xml"), GetPlaceRegVal());
        }

        internal void OnRibbonLoad(IRibbonUI ribbonUI, IntPtr xlHwnd)
        {
            this.ribbonUI = ribbonUI;
            return;
        }

        internal void OnRibbonUnload()
        {
            // Releases the COM reference held since load; the field is cleared so a later
            // ReloadRibbon does nothing.
            Xl_DotNetTools.ReleaseOfficeObject(ribbonUI);
            ribbonUI = null;
            return;
        }

        internal void ReloadRibbon()
        {
            ribbonUI?.Invalidate();
            return;
        }

        internal stdole.IPictureDisp LoadIcon(IRibbonControl control, string name)
        {
            using (Stream stream = CALSTRING_Contents.resourceUtil.GetResourceStream(name + ".png"))
            using (Image image = Image.FromStream(stream))
            {
                return PictureConverter.ToIPictureDisp(image);
            }
        }

        internal string LoadLabelText(IRibbonControl control, string name)
        {
            return CALSTRING_Contents.resourceUtil.GetText(name);
        }

        /// <summary>
        /// アクティブなブックがある間だけメニューを有効にする
        /// </summary>
        internal bool IsButtonEnable()
        {
            // ActiveWorkbook is a COM object; it is released straight after the null test so no
            // reference to the workbook lingers.
            Excel.Workbook workbook = xl_DotNetTools.xlApp.ActiveWorkbook;
            bool enable = workbook != null;
            Xl_DotNetTools.ReleaseOfficeObject(workbook);
            return enable;
        }

        /// <summary>
        /// グループをもう一方のタブ (ホーム ↔ アドイン) に移すか尋ね、OK なら次回の読み込みから移す
        /// </summary>
        internal void Place_Ask()
        {
            // Offers the tab other than the current one; any stored value other than TabHome
            // counts as the Add-ins side, so TabHome is then offered.
            string place = GetPlaceRegVal() == tabHome ? tabAddIns : tabHome;
            CommonForm win = new() { Text = "CALSTRING" };
            win.Label.Text = CALSTRING_Contents.resourceUtil.GetText("Place_Ask_" + place);
            if (win.ShowDialog() == DialogResult.OK)
            {
                SetRegVal("RibbonTab", place);
            }
            win.Dispose();
            return;
        }

        #endregion

        #region レジストリ HKCU\Software\ValneRia\CALSTRING

        internal bool GetAutoAsinExpRegVal()
        {
            // Stored as 0 or 1; a missing key or value reads as 0, meaning off.
            return (int)GetRegVal("AutoAsinExp", 0) != 0;
        }

        internal void SetAutoAsinExpRegVal(bool autoAsinExp)
        {
            SetRegVal("AutoAsinExp", autoAsinExp ? 1 : 0);
            return;
        }

        private string GetPlaceRegVal()
        {
            return (string)GetRegVal("RibbonTab", tabHome);
        }

        private object GetRegVal(string name, object defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regKeyPath))
            {
                // Falls back to the default both when the key does not exist (null key) and when
                // the value is absent.
                return key?.GetValue(name, defaultValue) ?? defaultValue;
            }
        }

        private void SetRegVal(string name, object value)
        {
            // CreateSubKey opens the key or creates it, so the first write also creates the key
            // path.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(regKeyPath))
            {
                key.SetValue(name, value);
            }
            return;
        }

        #endregion

        /// <summary>
        /// Image から IPictureDisp への変換 (AxHost の protected メソッドを使う)
        /// </summary>
        private class PictureConverter : AxHost
        {
            /// <summary>
            /// The class is never instantiated; it exists only to reach AxHost's protected static
            /// GetIPictureDispFromPicture.
            /// </summary>
            private PictureConverter() : base(string.Empty)
            {
            }

            internal static stdole.IPictureDisp ToIPictureDisp(Image image)
            {
                return (stdole.IPictureDisp)GetIPictureDispFromPicture(image);
            }
        }
    }
}
