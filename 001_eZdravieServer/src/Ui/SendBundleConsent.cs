using System.Text;
using System.Windows.Forms;
using eZdravieServer.Resources;

namespace eZdravieServer.Ui
{
    // Asks the user for consent before the diagnostic bundle (info protocol, and for the full
    // bundle also the main log and calls) is sent to support.
    public static class SendBundleConsent
    {
        public enum BundleKind { InfoProtocolOnly = 0, FullDiagnosticZip = 1 }

        /// <summary>
        /// callsCount is only shown for FullDiagnosticZip; it is ignored for InfoProtocolOnly.
        /// </summary>
        public static bool Confirm(IWin32Window owner, BundleKind kind, int callsCount = 0)
        {
            var items = new StringBuilder();
            // The info protocol is always listed. The full bundle adds the main log and the call
            // count.
            items.AppendLine(Strings.Confirm_SendBundle_Item_InfoProtocol);
            if (kind == BundleKind.FullDiagnosticZip)
            {
                items.AppendLine(Strings.Confirm_SendBundle_Item_MainLog);
                items.AppendLine(string.Format(Strings.Confirm_SendBundle_Item_Calls_Format, callsCount));
            }

            // string.Format calls ToString on the builder. The trailing newline from the last
            // AppendLine is kept in the body.
            var body = string.Format(Strings.Confirm_SendBundle_Body_Format, items);

            // Consent is true only when the user explicitly picks Yes.
            return ConsentDialog.Confirm(owner, Strings.Confirm_SendBundle_Title, body,
                Strings.Common_Yes, Strings.Common_No);
        }
    }
}
