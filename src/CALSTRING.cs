/*
 * Acts as the Excel COM add-in object and also loads the libraries it depends on from resources
 * embedded in its own assembly. The constructor hooks AppDomain.AssemblyResolve, and then every
 * IDTExtensibility2 and ribbon method is passed straight to a CALSTRING_Contents instance. When a
 * load fails, the resolver builds a resource name from the namespace, the folder prefix and the
 * requested file name, and loads those bytes. It returns the result only when the name matches
 * exactly or fits a rule in the redirect table. Accepted assemblies go into a static cache that
 * every instance shares under one static lock. Dispose removes the handler again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;
using stdole;


namespace ValneRia
{
    /// <summary>
    /// COM registration records this Guid and ProgId, and Excel creates the add-in through them, so
    /// changing either leaves an existing registration pointing at a different class.
    /// </summary>
    [ComVisible(true)]
    [Guid("CFBF350F-2307-4C26-B0E3-2CFFF34B203F")]
    [ProgId("ValneRia.CALSTRING")]
    public class CALSTRING : Extensibility.IDTExtensibility2, IRibbonExtensibility, IDisposable
    {
        /// <summary>
        /// Together with the namespace and file name this forms the resource name, for example
        /// "ValneRia.Assemblies.System.Memory.dll".
        /// </summary>
        private string assemblyFolder = ".Assemblies.";//ライブラリが置いてあるフォルダ

        /// <summary>
        /// One redirect rule: a request for dllName with this token and a version between dllVerMin
        /// and dllVerMax, both ends inclusive, may be met by a loaded assembly whose version is
        /// exactly dllVerRedirect.
        /// </summary>
        protected struct DllBinding
        {// ビルド末尾のロングバージョンに変更があっても、両者の差は下位1桁のビルド番号なら構わないハズ
            public string dllName;
            public Version dllVerMin;//製品バージョン以下は無視する
            public Version dllVerMax;//製品バージョン以下は無視する
            public Version dllVerRedirect;//バインディング先バージョン 基本的にはファイルバージョンとする
            /// <summary>
            /// Compared against a token that isMatchBindingRedirectVersion turns into lowercase hex
            /// with no separators, so entries must be written in that form.
            /// </summary>
            public string dllPublicKeyToken;
        }
        static protected List<DllBinding> dllBindingList = new List<DllBinding>
        {
            new DllBinding{
                dllName = "System.Memory",
                dllVerMin= new Version("0.0.0.0"),
                dllVerMax= new Version("4.0.1.1"),
                dllVerRedirect = new Version("4.0.1.1"),
                dllPublicKeyToken = "cc7b13ffcd2ddd51"
                },
            new DllBinding{
                dllName = "System.Buffers",
                dllVerMin= new Version("0.0.0.0"),
                dllVerMax= new Version("4.0.3.0"),
                dllVerRedirect = new Version("4.0.3.0"),
                dllPublicKeyToken = "cc7b13ffcd2ddd51"
                },
            new DllBinding{
                dllName = "System.Runtime.CompilerServices.Unsafe",
                dllVerMin= new Version("0.0.0.0"),
                dllVerMax= new Version("5.0.0.0"),
                dllVerRedirect = new Version("5.0.0.0"),
                dllPublicKeyToken = "b03f5f7f11d50a3a"
                }
        };

        // アセンブリローダ
        private static Assembly assembly = null;//本クラスのアセンブリ　※クラスの読込時点で不明なので注意！
        /// <summary>
        /// Keyed by file name without a version, for example "System.Memory.dll", so it holds one
        /// version per library name; a request that the cached version does not satisfy gets null.
        /// </summary>
        private static Dictionary<string, Assembly> loadedAssemblies = new Dictionary<string, Assembly>();
        /// <summary>
        /// Assigned in the constructor; the resolver needs it both to find its own assembly and to
        /// build resource names from its namespace.
        /// </summary>
        internal static Type thisType = null;//本クラスの型を取得　※クラスの読込時点で不明なので注意！        
        private static readonly object loading = new object();

        //コンストラクタでアセンブリローダを登録し読み込みイベントに働きかけるデリゲートを作成
        public CALSTRING()
        {
            // Must be set before the handler is attached on the next line, because the handler
            // reads it on its first call.
            thisType = typeof(CALSTRING);
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            // Created after the handler is attached, so any embedded library needed while building
            // the contents object can already be resolved.
            Calstring_Contents = new CALSTRING_Contents();
        }

        /// <summary>
        /// Returns an assembly only if it is already cached or can be read from an embedded
        /// resource and passes one of the two match checks; otherwise it returns null.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {

            // Serialises resolve requests across threads and instances, since they share the static
            // cache; the lock is re-entrant, so a resolve raised again on the same thread goes on.
            Monitor.Enter(loading);

            try
            {
                string assemblyFileName = new AssemblyName(args.Name).Name + ".dll";

                // Looked up once and then reused by every instance, since the field is static.
                if (assembly == null)
                {
                    assembly = Assembly.GetAssembly(thisType);
                }

                Assembly assemblyLoaded;
                if (loadedAssemblies.TryGetValue(assemblyFileName, out assemblyLoaded))
                {//メモリ上に読込済みの場合

                    // A cached copy is handed out again only when it is the exact identity
                    // requested or the redirect target for the requested version.
                    if (isMatchAssembly(args.Name, assemblyLoaded.FullName) ||
                        isMatchBindingRedirectVersion(args.Name, assemblyLoaded.FullName))
                    {//要求に沿うバージョンの場合、読込済みアセンブリを返却して処理終了
                        return assemblyLoaded;
                    }
                    else
                    {//バージョンが異なる場合、読み込みを拒否してCLRによる再割当を行う（デフォルトバージョンなどを再試行する）
                        // Null tells the runtime that this handler cannot supply the assembly.
                        return null;
                    }
                }
                else
                {
                    // マニフェストリソースストリーム格納先 → ファイル名で検索
                    using (Stream stream = assembly.GetManifestResourceStream(thisType.Namespace + assemblyFolder + assemblyFileName))
                    {
                        // No resource under that name means the library is not embedded, for
                        // example any framework assembly outside the table.
                        if (stream == null)
                        {//対象のファイルが存在しなければ処理終了
                            return null;
                        }
                        else
                        {//ファイルが存在すれば読込
                            // The buffer is sized from the resource length and the assembly is
                            // loaded from memory, so no file on disk is needed.
                            byte[] assemblyData = new byte[stream.Length];
                            stream.Read(assemblyData, 0, assemblyData.Length);
                            assemblyLoaded = Assembly.Load(assemblyData);

                            // Only accepted assemblies are cached, so a rejected one is read from
                            // the resource again on a later request.
                            if (isMatchAssembly(args.Name, assemblyLoaded.FullName) ||
                                isMatchBindingRedirectVersion(args.Name, assemblyLoaded.FullName))
                            {
                                //処理順の都合上、メモリ上への保存は最後に行う
                                loadedAssemblies.Add(assemblyFileName, assemblyLoaded);
                                return assemblyLoaded;
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                }
            }
            finally
            {
                // Released in finally so that a throw from Assembly.Load or a name parse does not
                // leave later resolve calls waiting forever.
                Monitor.Exit(loading);
            }
        }

        /// <summary>
        /// Checks for an exact match of simple name, version and public key token. Culture is not
        /// compared. Both tokens use the same uppercase hex form, so case does not matter here.
        /// </summary>
        protected bool isMatchAssembly(string assemblyFullNameA, string assemblyFullNameB)
        {
            string asmnameA = new AssemblyName(assemblyFullNameA).Name;
            Version versionA = new AssemblyName(assemblyFullNameA).Version;
            // GetPublicKeyToken returns null for a name without a token, and Version is null for a
            // name without a version: both are taken as no match rather than thrown on.
            string tokenA = BitConverter.ToString(new AssemblyName(assemblyFullNameA).GetPublicKeyToken() ?? new byte[0]).Replace("-", "");

            string asmnameB = new AssemblyName(assemblyFullNameB).Name;
            Version versionB = new AssemblyName(assemblyFullNameB).Version;
            string tokenB = BitConverter.ToString(new AssemblyName(assemblyFullNameB).GetPublicKeyToken() ?? new byte[0]).Replace("-", "");

            // A null versionA makes the comparison null, which does not equal 0, so a name without
            // a version never matches.
            if (asmnameA == asmnameB && versionA?.CompareTo(versionB) == 0 && tokenA == tokenB)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        protected bool isMatchBindingRedirectVersion(string requestAssemblyFullName, string loadedAssemblyFullName)
        {//Bindingで許可されているバージョンに該当するか調べる アセンブリで必要となるバンドルは, どのバージョンも1つにしか対応できない
            string asmnameA = new AssemblyName(requestAssemblyFullName).Name;
            Version versionA = new AssemblyName(requestAssemblyFullName).Version;
            // Lowercased so the token matches the lowercase entries in dllBindingList.
            string tokenA = BitConverter.ToString(new AssemblyName(requestAssemblyFullName).GetPublicKeyToken() ?? new byte[0]).Replace("-", "").ToLower();


            string asmnameB = new AssemblyName(loadedAssemblyFullName).Name;
            Version versionB = new AssemblyName(loadedAssemblyFullName).Version;
            string tokenB = BitConverter.ToString(new AssemblyName(loadedAssemblyFullName).GetPublicKeyToken() ?? new byte[0]).Replace("-", "").ToLower();


            foreach (DllBinding binding in dllBindingList)
            {
                if (binding.dllName == asmnameA &&
                    binding.dllPublicKeyToken == tokenA &&
                    versionA?.CompareTo(binding.dllVerMin) >= 0 &&
                    versionA?.CompareTo(binding.dllVerMax) <= 0 &&
                    binding.dllName == asmnameB &&
                    binding.dllVerRedirect.CompareTo(versionB) == 0 &&
                    binding.dllPublicKeyToken == tokenB)
                {
                    return true;
                }
            }
            // Reached for any name not in the table, or when the version or token falls outside
            // every rule.
            return false;
        }

        /// <summary>
        /// Dispose className class
        /// </summary>
        /// <param name="disposing">&lt;c&gt;True&lt;/c&gt; if Object is disposing ; Otherwise &lt;c&gt;false&lt;/c&gt;.</param>
        protected virtual void Dispose(Boolean disposing)
        {
            // Lets the resolver go, so that the AppDomain no longer keeps this instance and a new
            // instance does not stack a second handler; the finaliser path calls the same method.
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            // Set on both the Dispose and the finaliser path.
            Isdisposed = true;
        }

        /// <summary>
        /// Dispose className
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Stops the finaliser from running Dispose(false) a second time after an explicit
            // Dispose.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor className
        /// </summary>
        ~CALSTRING() { Dispose(false); }

        /// <summary>
        /// Written only by Dispose(bool); it cannot be reset.
        /// </summary>
        internal bool Isdisposed { get; private set; }

        /// <summary>
        /// Receives every add-in and ribbon call made on this object; built once in the
        /// constructor.
        /// </summary>
        private readonly CALSTRING_Contents Calstring_Contents;// ! 追N 1.1.0 リボン表示条件の制御用に内部クラスを切り出し.



        #region COM

        #region IDTExtensibility2

        /// <summary>
        /// Extension Addinロード時にExcelから呼び出されるメソッド
        /// </summary>
        /// <param name="application">現在のExcelアプリケーションインスタンス</param>
        /// <param name="ConnectMode">Excelを起動した方法(直接ファイルを開いて起動or普通に起動して動的に)</param>
        /// <param name="AddInInstance">このExtension Addinのインスタンス</param>
        /// <param name="custom">Excel起動時にcomandLineによって渡される引数</param>
        public void OnConnection(Object application, ext_ConnectMode ConnectMode, Object AddInInstance, ref Array custom)
        {
            // Passes this object as well, so the contents object gets hold of the COM add-in
            // instance that Excel created.
            Calstring_Contents.OnConnection(application, ConnectMode, AddInInstance, ref custom, this);
        }


        /// <summary>
        /// COMのサポートをアドインから外すときにExcelから呼び出されるメソッド
        /// Excelを終了するときに呼び出される
        /// </summary>
        /// <param name="RemoveMode">ext_DisconnectMode列挙値</param>
        /// <param name="custom">Array(現状は指定されていないっぽ)</param>
		public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            Calstring_Contents.OnDisconnection(RemoveMode, ref custom);
        }

        /// <summary>
        /// Excelが全ての準備を終えた後に呼び出されるメソッド(サードパーティー製アドインのロードが終わったタイミング?)
        /// </summary>
        /// <param name="custom">Array(現状は指定されていないっぽ)</param>
        public void OnStartupComplete(ref Array custom)
        {
            Calstring_Contents.OnStartupComplete(ref custom);
        }

        /// <summary>
        /// Excelが終了し始めたら呼び出されるメソッド(Excel終了時に開かれているドキュメントがない時?)
        /// </summary>
        /// <param name="custom">Array(現状は指定されていないっぽ)</param>
        public void OnBeginShutdown(ref Array custom)
        {
            Calstring_Contents.OnBeginShutdown(ref custom);
        }


        /// <summary>
        /// Excelのアドインがアップデートされたときに呼び出されるメソッド(Excelの起動中にExtension Addinが更新されたとき?)
        /// </summary>
        /// <param name="custom">Array(現状は指定されていないっぽ)</param>
        public void OnAddInsUpdate(ref Array custom)
        {
            Calstring_Contents.OnAddInsUpdate(ref custom);
        }

        #endregion IDTExtensibility2

        #region IRibbonExtensibility メンバー

        /// <summary>
        /// リボンUIの構築に必要な内容が記述されたxmlドキュメントを返す
        /// </summary>
        /// <param name="ribbonID">ribbonUIに割り振られたID</param>
        /// <returns>リボンUIのxml</returns>
        public string GetCustomUI(string ribbonID)// ! 追N 1.1.0 リボン表示条件の制御用に内部クラスを切り出し.
        {
            // The returned XML names the callbacks below, and Office calls them by method name on
            // this object, so renaming a public callback breaks its link to the XML.
            return Calstring_Contents.GetCustomUI(ribbonID);
        }

        /// <summary>
        /// ビルドするアドインを選んで読み込む
        /// </summary>
        /// <param name="ribbonUI">作成したリボンを記憶しておく変数</param>
        public void OnRibbonLoad(IRibbonUI ribbonUI)
        {
            Calstring_Contents.OnRibbonLoad(ribbonUI);
        }

        #endregion IRibbonExtensibility メンバー

        // ユーザー設定 `リボン` 用 callback
        #region リボンのコールバック

        public IPictureDisp CALSTRING_App_icon(IRibbonControl control)
        {
            // Each ribbon callback from here on only forwards the control to the contents object;
            // the images, labels, tips, visibility and click handling are all worked out there.
            return Calstring_Contents.CALSTRING_App_icon(control);
        }

        public IPictureDisp CALSTRING_AsinExpToggle_icon(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_AsinExpToggle_icon(control);
        }

        public IPictureDisp CALSTRING_AsinExp_icon(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_AsinExp_icon(control);
        }

        public string CALSTRING_menu_label(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_menu_label(control);
        }

        public string CALSTRING_AsinExpToggle_label(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_AsinExpToggle_label(control);
        }

        public string CALSTRING_AsinExp_label(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_AsinExp_label(control);
        }

        public string CALSTRING_activation_label(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_activation_label(control);
        }

        public string CALSTRING_url_label(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_url_label(control);
        }

        public string CALSTRING_menu_supertip(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_menu_supertip(control);
        }

        public string CALSTRING_AsinExpToggle_supertip(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_AsinExpToggle_supertip(control);
        }

        public string CALSTRING_AsinExp_supertip(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_AsinExp_supertip(control);
        }

        public string CALSTRING_activation_supertip(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_activation_supertip(control);
        }

        public string CALSTRING_url_supertip(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_url_supertip(control);
        }

        public string CALSTRING_button_replace_screentip(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_button_replace_screentip(control);
        }

        public string CALSTRING_button_replace_supertip(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_button_replace_supertip(control);
        }

        /// <summary>
        /// The true or false result passes straight through to the ribbon without change.
        /// </summary>
        public bool EnableAddInMenu(IRibbonControl control)
        {
            return Calstring_Contents.EnableAddInMenu(control);
        }

        public bool CALSTRING_AsinExpToggle_visible(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_AsinExpToggle_visible(control);
        }

        public bool CALSTRING_AsinExp_visible(IRibbonControl control)
        {
            return Calstring_Contents.CALSTRING_AsinExp_visible(control);
        }

        public bool VisibleActivationButton(IRibbonControl control)
        {
            return Calstring_Contents.VisibleActivationButton(control);
        }

        public void ShowActivateWindow(IRibbonControl control)
        {
            Calstring_Contents.ShowActivateWindow(control);
        }

        public void CALSTRING_AsinExpToggle_click(IRibbonControl control)
        {
            Calstring_Contents.CALSTRING_AsinExpToggle_click(control);
        }

        public void CALSTRING_AsinExp_click(IRibbonControl control)
        {
            Calstring_Contents.CALSTRING_AsinExp_click(control);
        }

        public void AddIn_url_open(IRibbonControl control)
        {
            Calstring_Contents.AddIn_url_open(control);
        }

        /// <summary>
        /// Like every other callback, this adds no logic of its own; any change to what the button
        /// does belongs in CALSTRING_Contents.
        /// </summary>
        public void AddIn_button_replace(IRibbonControl control)
        {
            Calstring_Contents.AddIn_button_replace(control);
        }

        #endregion リボンのコールバック

        #endregion COM
    }
}
