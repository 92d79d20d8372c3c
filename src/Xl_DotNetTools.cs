/*
 * Shares the add-in's assembly and the Excel application object, releases Office COM references,
 * and looks up load-failure texts.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace ValneRia
{
    internal class Xl_DotNetTools
    {
        internal readonly Assembly assembly;
        internal readonly Excel.Application xlApp;

        public Xl_DotNetTools(Assembly assembly, Excel.Application xlApp)
        {
            this.assembly = assembly;
            this.xlApp = xlApp;
            return;
        }

        /// <summary>
        /// Office の COM オブジェクトを解放する (.NET のオブジェクトはそのまま)
        /// </summary>
        internal static void ReleaseOfficeObject(object officeObject)
        {
            // Null and non-COM objects are skipped, since ReleaseComObject accepts only COM
            // objects.
            if (officeObject != null && Marshal.IsComObject(officeObject))
            {
                Marshal.ReleaseComObject(officeObject);
            }
            return;
        }

        /// <summary>
        /// 読み込み失敗ダイアログの "title" と "message"
        /// </summary>
        internal string LoadFailMessage(string key)
        {
            // key is "title" or "message", giving LoadFail_title or LoadFail_message in the text
            // table.
            return CALSTRING_Contents.resourceUtil.GetText("LoadFail_" + key);
        }
    }
}
