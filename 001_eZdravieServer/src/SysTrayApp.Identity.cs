using System;
using System.Configuration;
using System.Web;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using AutoItX3Lib;
using EmbedIO;
using Grpc.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using NLog.Layouts;
using ValdaTro;
using static eZdravieServer.Prompt;
using static ValdaTro.NcziCrypto;
using Timer = System.Threading.Timer;
using AUTOUPDATER = AutoUpdaterDotNET.AutoUpdater;
using File = System.IO.File;
using Settings = eZdravieServer.Properties.Settings;

namespace eZdravieServer
{
    public partial class SysTrayApp : Form
    {
        //Get identity for HealthcareProfessional (empty paramater means it will ask NcziCrypto - default)
        public static async Task<Identity> GetIdentityAsync(string IdZdravotnehoPracovnika = null)
        {
            // The cache is used only when IdZPr equals the argument exactly. A call with a null
            // argument hits it only if the cached IdZPr is also null.
            if (cachedIdentity != null && cachedIdentity.IdZPr == IdZdravotnehoPracovnika) { return cachedIdentity; }

            var result = new Identity();
            // Don't need to ask the card from caller anymore
            if (IdZdravotnehoPracovnika == null)
            {
              // With no argument the identifier comes from cryptoImpl, i.e. from the card.
              IdZdravotnehoPracovnika = (await cryptoImpl.GetHealthProfessionalIdentifier(new Empty(), null)).IdZdravotnehoPracovnika;
            }

            // Config key is "sc_" plus the identifier. Its value has the format
            // "IdOUPzs|IdSpec|Spec".
            var identityKey = ConfigurationManager.AppSettings["sc_" + IdZdravotnehoPracovnika];
            if (identityKey == null)
            {
                // Reset so the first element of the lookup response fills it. It stays null when
                // the response is empty.
                result = null;
            try
{
                using (Metrics.M.Measure.Timer.Time(MetricsRegistry.App.QueryCsLekar))
                {
                var request = (HttpWebRequest)WebRequest.Create((ConfigurationManager.AppSettings["doctorLookupUrl"] ?? "https://kb.example/kb/cs/lekar") + "?jruzLekar=" + IdZdravotnehoPracovnika);

                using (System.Net.WebResponse response = await request.GetResponseAsync())
                {
                using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                var remoteLekarInfo = "";

                // Expects a JSON array whose elements have jruzLekar, jruzPzs, jruzOdbornost and
                // odbornost.
                dynamic products = JsonConvert.DeserializeObject(await reader.ReadToEndAsync());
                if (products != null && products.Count > 0)
                {
                    remoteLekarInfo = "<ul>";
                    foreach (var product in products)
                    {
                        // Add the values from the first (they are probably equal)
                        if (result == null)
                        {
                            result = new Identity()
                            {
                                IdZPr = product["jruzLekar"],
                                IdOUPzs = product["jruzPzs"],
                                IdSpec = product["jruzOdbornost"],
                                Spec = product["odbornost"]
                            };
                        }
                        // Every element goes into the HTML list passed to SetIdentity, not just
                        // the first.
                        remoteLekarInfo += "<li><small>" + String.Join("; ", product) + "</small></li>";
                    }
                    remoteLekarInfo += "</ul>";
                }

                // Also called when result is null. In that case remoteLekarInfo is "" when the
                // array was empty.
                SetIdentity(result, remoteLekarInfo);
            }
            }
            }
                }
                        catch (WebException e)
            {
                // Only WebException is caught. Other errors, e.g. from parsing the response,
                // propagate to the caller.
                logger.Error(e, "problem s Fusion table");
            }



                // Persisting the identity lets the next call for the same identifier take the
                // config branch without a network lookup.
                if (result != null)
                {
                    try
                    {
                        var key = "sc_" + IdZdravotnehoPracovnika;
                        // The field order must match the parsing in the else branch: IdOUPzs,
                        // IdSpec, Spec.
                        var value = String.Format("{0}|{1}|{2}", result.IdOUPzs, result.IdSpec, result.Spec);

                        // Writes the exe's own config file, so failures (e.g. no write access) are
                        // only logged below.
                        var appSettings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                        if (appSettings.AppSettings.Settings[key] == null)
                        {
                            appSettings.AppSettings.Settings.Add(key, value);
                        }
                        else
                        {
                            appSettings.AppSettings.Settings[key].Value = value;
                        }
                        // Snapshot taken so the catch can restore the file if Save throws. The
                        // exception is rethrown and ends in the outer catch.
                        string configText = File.ReadAllText(appSettings.FilePath);
                        try { appSettings.Save(ConfigurationSaveMode.Modified); }
                        catch { File.WriteAllText(appSettings.FilePath, configText); throw; } // Mono: Save s appSettings file= zlyhá a súbor skráti
                        // Without the refresh, ConfigurationManager.AppSettings would keep
                        // returning the old section until restart.
                        ConfigurationManager.RefreshSection(appSettings.AppSettings.SectionInformation.Name);

                    }
                    catch (Exception exc)
                    {
                        logger.Warn(exc, "Nepodarilo sa persistovat sc_ cache identity pre {0}", IdZdravotnehoPracovnika);
                    }
                }
                return result;
            }
            else
            {
                //Retrieve stored identity
                var fields = identityKey.Split(new[] { '|' });
                // A stored value with fewer than three fields gives null without a lookup. Extra
                // fields are ignored.
                if (fields.Length < 3)
                {
                    return null;
                }
                result.IdZPr = IdZdravotnehoPracovnika;
                result.IdOUPzs = fields[0];
                result.IdSpec = fields[1];
                result.Spec = fields[2];
                return result;
            }
        }



        /// <summary>
        /// True within 5 seconds in either direction: 4.9 s apart is true, 5.0 s is false.
        /// </summary>
        static bool compareDateTime(DateTime dt1, DateTime dt2)
        {
            return (Math.Abs((dt1 - dt2).TotalSeconds) < 5);
        }

        /// <summary>
        /// Prefers a live informForm, then the first open form. Null when no form is open.
        /// </summary>
        private static Form GetUiOwnerForm()
        {
            if (informForm != null && !informForm.IsDisposed)
            {
                return informForm;
            }

            if (Application.OpenForms.Count > 0)
            {
                return Application.OpenForms[0];
            }

            return null;
        }

        /// <summary>
        /// Invoke blocks until the dialog closes on the owner's UI thread. With no owner form the
        /// prompt runs on the caller's thread.
        /// </summary>
        private static string ShowPromptOnUiThread(string text, string caption, string defaultValue = "")
        {
            var owner = GetUiOwnerForm();
            if (owner != null && owner.InvokeRequired)
            {
                string result = null;
                owner.Invoke(new Action(() => { result = Prompt.ShowDialog(text, caption, defaultValue); }));
                return result;
            }

            return Prompt.ShowDialog(text, caption, defaultValue);
        }

        /// <summary>
        /// Unlike ShowPromptOnUiThread, this returns null without showing anything when no form is
        /// open.
        /// </summary>
        private static Identity ShowIdentityDialogOnUiThread(Identity identity, string idZdravotnehoPracovnika)
        {
            var owner = GetUiOwnerForm();
            if (owner == null)
            {
                return null;
            }

            if (owner.InvokeRequired)
            {
                Identity result = null;
                owner.Invoke(new Action(() => { result = IdentityDialog.ShowDialog(identity, idZdravotnehoPracovnika); }));
                return result;
            }

            return IdentityDialog.ShowDialog(identity, idZdravotnehoPracovnika);
        }
    }
}
