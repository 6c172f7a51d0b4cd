/*
 * Gives page script a way to reset the test task marker kept on the form.
 */
using MiniBlinkPinvoke;
using Newtonsoft.Json;
using TordeVel.dorvevel.CAHelper.WinClient.Base;
using System.Windows.Forms;

namespace TordeVel.dorvevel.CAHelper.WinClient
{
    public partial class FrmMain : FrmBase
    {
        [JSFunctin]
        public void WinTestCancel()
        {
            // Resets only the shared testTaskSign field.
            testTaskSign = "";
        }
    }
}
