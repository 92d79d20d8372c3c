using System.Windows.Forms;

namespace ValneRia
{
    /// <summary>
    /// メッセージと OK / キャンセルだけの共通ダイアログ
    /// </summary>
    internal partial class CommonForm : Form
    {
        public CommonForm()
        {
            InitializeComponent();
        }
    }
}
