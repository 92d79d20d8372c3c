/*
 * Reports the licence state from the XLL and, when a user action finds it not OK, shows a modal
 * key-entry dialog built on CommonForm. The OK handler registers the typed key and either closes
 * the dialog with OK or shows the refusal with its code. The open dialog is kept in a field so
 * CloseLicenseRegistryWindow can close it while ShowDialog is blocking.
 */
using System.Windows.Forms;

namespace ValneRia
{
    /// <summary>
    /// ライセンスの状態確認と、ライセンス登録ウィンドウ
    /// </summary>
    internal class AppLicenseStatus
    {
        private readonly LicenseNatives licenseNatives;
        private readonly Xl_DotNetTools xl_DotNetTools;
        /// <summary>
        /// Set only while the registration dialog is showing and null otherwise, so a close request
        /// with no dialog open does nothing.
        /// </summary>
        private CommonForm licenseRegistryWindow = null;

        public AppLicenseStatus(LicenseNatives licenseNatives, Xl_DotNetTools xl_DotNetTools)
        {
            this.licenseNatives = licenseNatives;
            this.xl_DotNetTools = xl_DotNetTools;
            return;
        }

        internal ULIC GetULIC()
        {
            return licenseNatives.GetLicenseStatus();
        }

        /// <summary>
        /// ライセンスの状態 ユーザー操作の場合、未認証ならライセンス登録ウィンドウを開く
        /// </summary>
        internal ULIC GetAppPermStatus(bool InvokeByUser)
        {
            ULIC ulic = GetULIC();
            // Automatic checks (InvokeByUser false) never show UI and return the failing code as
            // it is.
            if (ulic != ULIC.ULIC_CONSISTENCY_OK && InvokeByUser)
            {
                ulic = ShowLicenseRegistryWindow(ulic);
            }
            return ulic;
        }

        private ULIC ShowLicenseRegistryWindow(ULIC ulic)
        {
            ResourceUtil resourceUtil = CALSTRING_Contents.resourceUtil;
            TextBox keyBox = new() { Location = new(12, 88), Width = 360 };

            licenseRegistryWindow = new() { Text = resourceUtil.GetText("License_title") };
            licenseRegistryWindow.Label.Text = resourceUtil.GetText("License_message");
            licenseRegistryWindow.Controls.Add(keyBox);
            // Clearing the button's result keeps a refused key from closing the dialog; the click
            // handler sets the form's result only on success.
            licenseRegistryWindow.OK_Btn.DialogResult = DialogResult.None;
            licenseRegistryWindow.OK_Btn.Click += (sender, e) =>
            {
                ulic = licenseNatives.RegisterLicenseKey(keyBox.Text);
                if (ulic == ULIC.ULIC_CONSISTENCY_OK)
                {
                    licenseRegistryWindow.DialogResult = DialogResult.OK;
                }
                else
                {
                    licenseRegistryWindow.Label.Text = resourceUtil.GetText("License_refused") + " (" + ulic + ")";
                }
            };
            licenseRegistryWindow.ShowDialog();
            licenseRegistryWindow.Dispose();
            licenseRegistryWindow = null;

            // The last key attempt's result, or the incoming status if the user cancelled without
            // trying a key.
            return ulic;
        }

        internal void CloseLicenseRegistryWindow()
        {
            licenseRegistryWindow?.Close();
            return;
        }
    }
}
