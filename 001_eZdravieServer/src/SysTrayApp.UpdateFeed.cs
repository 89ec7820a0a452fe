/*
 * Turns the remote update feed text into update details for AutoUpdater.NET. A feed marked
 * available supplies the version, the download URL and optional mandatory-update rules. In every
 * other case, including any parse error, an empty result is set.
 */
using System;
using System.IO.Compression;
using System.Drawing;     // For font and color structures and Rectangle
using System.Security;
using System.Security.Cryptography;
using System.Timers;
using System.Windows.Forms;    // For System Tray Icon and WinForms
using AutoUpdaterDotNET;
using EmbedIO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using eZdravieServer.Properties;

namespace eZdravieServer
{
    public partial class SysTrayApp : Form
    {
        #region Attributes

        private void AutoUpdaterOnParseUpdateInfoEvent(ParseUpdateInfoEventArgs args)
        {
            try
            {
                dynamic jsonData = JsonConvert.DeserializeObject(args.RemoteData);
                // When the feed wraps its data in an "ezdravie" object, the inner object is read;
                // otherwise the root object is used as the feed.
                if (jsonData.ezdravie != null) // wrapper to distinguish between eZdravieClient and eZdravieServer
                {
                    jsonData = jsonData.ezdravie;
                }

                // A missing or non-true "available" falls through to the empty result.
                if (jsonData.available == true)
                {
                    Mandatory m = new Mandatory();
                    m.Value = false;
                    try
                    {
                        // "mandatory" may be a plain boolean, where true forces the update, or an
                        // object carrying value, mode and minVersion. If it is absent, calling
                        // GetType on null throws, and the inner catch leaves m.Value false.
                        if (jsonData.mandatory.GetType().Equals(typeof(JValue)) && jsonData.mandatory == true)
                        {
                            m.Value = true;
                            m.UpdateMode = Mode.Forced;
                        }
                        else if (jsonData.mandatory.GetType().Equals(typeof(JObject)))
                        {
                            m.Value = jsonData.mandatory.value == true;
                            if (jsonData.mandatory.mode != null)
                                m.UpdateMode = jsonData.mandatory.mode;
                            if (jsonData.mandatory.minVersion != null)
                                m.MinimumVersion = jsonData.mandatory.minVersion;
                        }
                    }
                    catch (Exception e)
                    {
                        // The error is only logged, and the update info below is still built from
                        // whatever m holds.
                        logger.Error(e, "can't parse mandatory parameter");
                    }

                    args.UpdateInfo = new UpdateInfoEventArgs
                    {
                        CurrentVersion = jsonData.version,
                        Mandatory = m,
                        DownloadURL = jsonData.url
                    };
                }
                else
                {
                    args.UpdateInfo = new UpdateInfoEventArgs();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "can't parse autoupdate info");
                // The exception is logged and not rethrown, so the empty result stands in its
                // place.
                args.UpdateInfo = new UpdateInfoEventArgs();
            }
        }
        #endregion
    }
}
