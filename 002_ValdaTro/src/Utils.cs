/*
 * Static helpers for the NCZI client host that share only the class logger. They point the exe
 * config's appSettings at a per-environment file, read and import smart-card certificates, check
 * token elevation and the smart-card registry delay, install and list NCZI certificates, query NTP
 * time, drive SCHTASKS, and start or stop the gRPC server. CheckInstallation runs
 * IsProcessElevated and then CheckCardDisconnect, which writes the registry and calls
 * RestartService only when elevated. ListAllCertificates reduces each matching certificate through
 * ExtractCertSubjectKey and GetCertStoreType before grouping. StartGrpcServer returns the server
 * as object, and StopGrpcServer expects that same object back.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Configuration;
using System.IO;
using System.Management;
using System.Xml;
using CertificatesDll;
using System.Security.Principal;
using Microsoft.Win32;
using System.Diagnostics;
using NLog;

using LazyCache;
using System.Runtime.Caching;

using Grpc.Core;
using Grpc.Core.Interceptors;
using System.CodeDom;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using static ValdaTro.NativeMethods;
using System.Collections.Generic;

namespace ValdaTro
{
    public static class Utils
    {
        /// <summary>
        /// Shared NLog logger. The card, store-listing and SCHTASKS helpers log caught exceptions
        /// here and report failure only through their return value.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public const string SMARTCARD_FIX_TASK_NAME = "OtvoreneEzdravieFixSmardCard";

        /// <summary>
        /// Dotted assembly version of the assembly that defines EhealthCryptoController.
        /// </summary>
        public static string getCryptocontrollerVersion()
        {
            return typeof(Iam.Client.EhealthCryptoController).Assembly.GetName().Version.ToString();
        }

        public static string GetExecutingDirectoryName()
        {
            var location = new Uri(Assembly.GetEntryAssembly().GetName().CodeBase);
            return new FileInfo(location.LocalPath).Directory.FullName;
        }

        /// <summary>
        /// Only "preprod" (any case) changes anything: it rewrites the appSettings file attribute
        /// in the exe's .config to the relative path ./nczi/preprod/app.config and refreshes the
        /// section. Every other value maps to "prod" and returns without touching the config.
        /// </summary>
        public static void ConfigureApp(string environment)
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            string ccEnv = environment.Equals("preprod", StringComparison.CurrentCultureIgnoreCase) ? "preprod" : "prod";
            String nczi_assets = Path.Combine(GetExecutingDirectoryName(), "nczi", ccEnv);

            if (ccEnv.Equals("preprod"))
            {
                String appConfigFile = $"./nczi/{ccEnv}/app.config";

                try
                {
                    // Skipping when the attribute already names this file avoids rewriting the
                    // .config on every start; the comparison ignores case.
                    if (!appConfigFile.Equals(configuration.AppSettings.File, StringComparison.CurrentCultureIgnoreCase))
                    {
                        logger.Warn("switching to env configuration: {0}", appConfigFile);

                        XmlDocument doc = new XmlDocument();
                        doc.Load(configuration.FilePath);

                        XmlElement appSettings = (XmlElement)doc.DocumentElement.SelectSingleNode("appSettings");
                        // This needs an existing appSettings element under the root; without one
                        // this line throws, and the catch below rethrows with both file names.
                        appSettings.SetAttribute("file", appConfigFile);

                        doc.Save(configuration.FilePath);
                        ConfigurationManager.RefreshSection("appSettings");
                    }
                }
                catch (System.Exception ex)
                {
                    // The message pairs the wanted file with the one currently configured, e.g.
                    // "preprod: ./nczi/preprod/app.config != <current>", and keeps the original
                    // exception as inner.
                    throw new System.Exception($"{ccEnv}: {appConfigFile} != {configuration.AppSettings.File}", ex);
                }
            }
        }

        /// <summary>
        /// Works like ConfigureApp, but for both environments: "preprod" (any case) selects
        /// nczi/preprod and anything else selects nczi/prod. With executingAssembly true the path
        /// is rooted at this assembly's folder, e.g. C:\App/nczi/prod/app.config. With false it is
        /// relative, e.g. ./nczi/prod/app.config.
        /// </summary>
        public static void LoadAppSettings(string environment, bool executingAssembly)
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            string ccEnv = environment.Equals("preprod", StringComparison.CurrentCultureIgnoreCase) ? "preprod" : "prod";
            string nczi_assets = Path.Combine(GetExecutingDirectoryName(), "nczi", ccEnv);

            // changed case when called from NcziGrpcClient and running in VS (nczi/prod/app.config is default)
            String appConfigFile = (executingAssembly ? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) : ".") + $"/nczi/{ccEnv}/app.config";

            try
            {
                // This is a plain case-insensitive string compare, so the relative and absolute
                // forms of the same file count as different and trigger a rewrite.
                if (!appConfigFile.Equals(configuration.AppSettings.File, StringComparison.CurrentCultureIgnoreCase))
                {
                    logger.Warn("switching to env configuration: {0}", appConfigFile);

                    XmlDocument doc = new XmlDocument();
                    doc.Load(configuration.FilePath);

                    // problem, very rare, when "appSettings" is null
                    XmlNode appSettings = doc.DocumentElement.SelectSingleNode("appSettings");
                    // A missing appSettings element is created as an empty child of the root, so
                    // the file attribute can still be set.
                    if (appSettings == null)
                    {
                        appSettings = doc.CreateNode(XmlNodeType.Element, "appSettings", "");
                        doc.DocumentElement.AppendChild(appSettings);
                    }

                    ((XmlElement)appSettings).SetAttribute("file", appConfigFile);

                    doc.Save(configuration.FilePath);
                    // Makes the next AppSettings read reparse the saved .config and follow its new
                    // file attribute.
                    ConfigurationManager.RefreshSection("appSettings");
                    // Mono: RefreshSection nič nerobí; načítaná konfigurácia sa zahodí, aby sa appSettings čítali zo zvoleného súboru
                    object configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
                    // Both reflection lookups use ?., so where these private fields do not exist
                    // nothing happens and only RefreshSection applies.
                    configSystem?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(configSystem, null);
                }
            }
            catch (System.Exception ex)
            {
                // Load, save and XML errors all surface as one exception that names the
                // environment, the wanted file and the current file.
                throw new System.Exception($"{ccEnv}: {appConfigFile} != {configuration.AppSettings.File}", ex);
            }
        }

        /// <summary>
        /// Returns "&lt;subject&gt; koniec platnosti &lt;NotAfter&gt;" for each card certificate
        /// whose subject matches the NCZI pattern and that expires within 21 days or already has.
        /// No card gives an empty list. An exception is logged and ends the scan, returning
        /// whatever was collected so far.
        /// </summary>
        public static List<string> ListOldCertificatesFromCard()
        {
            // A certificate with NotAfter 10 days ahead falls before now + 21 days and is listed;
            // one 30 days ahead is not. An equal NotAfter also counts, since CompareTo <= 0.
            DateTime validTill = DateTime.Now.AddDays(21);

            List<string> certInfos = new List<string>();
            try
            {
                if (BspConsulting.Security.SmartCards.SmartCardManager.GetManager().IsSmartcardPresent)
                {
                    logger.Info("Čítam certifikáty zo Smart karty, aby som overil dátum NotAfter...");
                    var certificates = CertificatesHelper.GetCertificatesFromSmartcards();

                    foreach (var cert in certificates)
                    {
                        // The match ignores case and is anchored at the end, so OU=Zdravotnicky
                        // pracovnik, O=NCZI, C=SK must be the last three components. They must be
                        // separated by a comma and one whitespace and be preceded by another OU.
                        if (Regex.IsMatch(
                            cert.Subject,
                            @"^.*OU=[a-z,A-Z,0-9,-,_, ""]+,\sOU=Zdravotnicky\spracovnik,\sO=NCZI,\sC=SK$",
                            RegexOptions.IgnoreCase))
                        {
                            if (cert.NotAfter.CompareTo(validTill) <= 0)
                            {
                                logger.Info("Starý cert: {0} / {1}", cert.Subject, cert.NotAfter);
                                certInfos.Add(string.Format("{0} koniec platnosti {1}", cert.Subject, cert.NotAfter));
                            }
                        }
                    }
                }
                else
                {
                    logger.Info("Nie je možné načítať certifikáty z chýbajúcej Smart karty.");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return certInfos;
        }

        /// <summary>
        /// Adds every certificate the card reports to CurrentUser\My and returns their issuers. On
        /// an exception the exception text becomes the last list entry, so callers get the issuers
        /// already added plus the error. Certificates added before the failure stay in the store.
        /// </summary>
        public static List<string> InstallCertificatesFromCard()
        {
            List<string> certInfos = new List<string>();

            try
            {
                if (BspConsulting.Security.SmartCards.SmartCardManager.GetManager().IsSmartcardPresent)
                {
                    logger.Info("Čítam certifikáty zo Smart karty...");
                    var certificates = CertificatesHelper.GetCertificatesFromSmartcards();

                    foreach (var cert in certificates)
                    {
                        AddCertToStore(cert, StoreName.My, StoreLocation.CurrentUser);
                        logger.Info("Pridaný cert: {0}", cert.Issuer);
                        certInfos.Add(string.Format("{0}", cert.Issuer));
                    }

                    logger.Info("...certifikáty importnuté");
                }
                else
                {
                    logger.Info("Nie je možné načítať certifikáty z chýbajúcej Smart karty.");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                certInfos.Add(ex.ToString());
            }

            return certInfos;
        }

        /// <summary>
        /// Opens the store writable because Add needs it; the using block disposes the store even
        /// if Add throws.
        /// </summary>
        private static void AddCertToStore(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
        {
            using (X509Store store = new X509Store(storeName, storeLocation))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
            }
        }

        /// <summary>
        /// The function checks whether the current process is run as administrator.
        /// In other words, it dictates whether the primary access token of the 
        /// process belongs to user account that is a member of the local 
        /// Administrators group.
        /// </summary>
        /// <returns>
        /// Returns true if the primary access token of the process belongs to user 
        /// account that is a member of the local Administrators group. Returns false 
        /// if the token does not.
        /// </returns>
        public static bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            // Tests membership of the current token in the built-in Administrators role.
            // IsProcessElevated reads the token's elevation flag instead, and that is what
            // CheckInstallation and CheckCardDisconnect use.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Queries TokenElevation of the current process token into an unmanaged buffer sized for
        /// TOKEN_ELEVATION and returns whether its flag is non-zero. The finally block releases the
        /// token handle and the buffer on both the success and the exception path.
        /// </summary>
        public static bool IsProcessElevated()
        {
            bool fIsElevated = false;
            SafeTokenHandle hToken = null;
            int cbTokenIL = 0;
            IntPtr pTokenIL = IntPtr.Zero;

            try
            {
                // Open the access token of the current process with TOKEN_QUERY.
                if (!OpenProcessToken(Process.GetCurrentProcess().Handle,
                    (uint)eTokenAccessFlags.TOKEN_QUERY, out hToken))
                {
                    // Failure ends the method with a Win32Exception. CheckInstallation and
                    // CheckCardDisconnect call this method outside any try, so the exception
                    // propagates through them.
                    throw new Win32Exception();
                }

                // The buffer size must match the struct for GetTokenInformation to fill it.
                int elevationResultSize = Marshal.SizeOf(typeof(TOKEN_ELEVATION));

                // Allocate a buffer for the elevation information.
                pTokenIL = Marshal.AllocHGlobal(elevationResultSize);
                if (pTokenIL == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
                // Retrieve token elevation information.
                if (!GetTokenInformation(hToken, TOKEN_INFORMATION_CLASS.TokenElevation,
                    pTokenIL, elevationResultSize, out cbTokenIL))
                {
                    // When the process is run on operating systems prior to Windows 
                    // Vista, GetTokenInformation returns false with the 
                    // ERROR_INVALID_PARAMETER error code because TokenElevation is 
                    // not supported on those operating systems.
                    throw new Win32Exception();
                }

                // Marshal the TOKEN_ELEVATION struct from native to .NET object.
                TOKEN_ELEVATION elevation = (TOKEN_ELEVATION)Marshal.PtrToStructure(
                    pTokenIL, typeof(TOKEN_ELEVATION));

                // TOKEN_ELEVATION.TokenIsElevated is a non-zero value if the token 
                // has elevated privileges; otherwise, a zero value.
                fIsElevated = (elevation.TokenIsElevated != 0);
            }
            finally
            {
                // Centralized cleanup for all allocated resources.
                if (hToken != null)
                {
                    hToken.Close();
                    hToken = null;
                }
                if (pTokenIL != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pTokenIL);
                    pTokenIL = IntPtr.Zero;
                    cbTokenIL = 0;
                }
            }

            return fIsElevated;
        }

        /// <summary>
        /// returns true if installation is ok
        /// returns false and fills msg with error if something has to be fixed
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static bool CheckInstallation(out string msg)
        {
            // Runs two checks in order. Without elevation it stops at the first problem, returns
            // false and leaves that problem's text in msg. With elevation it creates a missing
            // event source and lets CheckCardDisconnect rewrite the registry, then returns true.
            // Because CheckCardDisconnect resets msg, an elevated run that only fixed the event
            // source ends with msg empty.
            msg = "";
            bool elevated = IsProcessElevated();

            // event source
            bool sourceExists;
            try
            {
                // Any lookup failure is treated as a missing source: a non-elevated run then
                // returns false, and an elevated run tries to create the source.
                sourceExists = EventLog.SourceExists("EhealthCryptoController");
            }
            catch
            {
                sourceExists = false;
            }

            if (!sourceExists)
            {
                msg = "NCZI vyžaduje registráciu svojho EventSource.";
                if (!elevated)
                {
                    return false;
                }
                // Registers the source under the Application log; this needs the elevation checked
                // just above.
                EventLog.CreateEventSource("EhealthCryptoController", "Application");
            }

            // card disconnect delay
            if (!Utils.CheckCardDisconnect(out msg))
            {
                // msg now holds CheckCardDisconnect's text. When elevated it has already applied
                // the registry change itself, so the run goes on to return true.
                if (!elevated)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// returns true if CardDisconnectPowerDownDelay is OK
        /// returns false and fills msg with error and updates SmartCard service if elevated
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static bool CheckCardDisconnect(out string msg)
        {
            // Requires CardDisconnectPowerDownDelay under
            // HKLM\SOFTWARE\Microsoft\Cryptography\Calais to be at least 8*60*60 = 28800; a
            // missing value reads as 0 and counts as too low. Non-elevated callers get false and
            // the message. Elevated callers get the value written as a DWORD of 28800, SCardSvr
            // restarted, and true. The key is opened writable only when elevated, which is enough
            // because SetValue runs only then.
            msg = "";
            bool elevated = Utils.IsProcessElevated();
            // read/write/create registry not in Wow6432Node
            if (Environment.Is64BitOperatingSystem)
            {
                // On a 64-bit OS the 32-bit and 64-bit registry views are opened separately,
                // because the same path maps to a different key in each view.
                using (var hklm32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var regKey32 = hklm32.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Calais", elevated))
                using (var regKey64 = hklm64.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Calais", elevated))
                {
                    // Either view below the limit triggers the fix, and then both views are
                    // written. For example, 32-bit 28800 with 64-bit 300 rewrites both to 28800.
                    if ((int)regKey32.GetValue("CardDisconnectPowerDownDelay", 0) < 8 * 60 * 60 ||
                        (int)regKey64.GetValue("CardDisconnectPowerDownDelay", 0) < 8 * 60 * 60)
                    {
                        msg = "Chyba v CardDisconnectPowerDownDelay.";
                        if (!elevated)
                        {
                            return false;
                        }

                        regKey32.SetValue("CardDisconnectPowerDownDelay", 8 * 60 * 60, RegistryValueKind.DWord);
                        regKey64.SetValue("CardDisconnectPowerDownDelay", 8 * 60 * 60, RegistryValueKind.DWord);

                        // The service is started even if it was stopped, since RestartService only
                        // stops it when it is running.
                        RestartService("SCardSvr");
                    }
                }
            }
            else
            {
                // A 32-bit OS has a single view, so one key is checked and written.
                using (var regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Calais", elevated))
                {
                    if ((int)regKey.GetValue("CardDisconnectPowerDownDelay", 0) < 8 * 60 * 60)
                    {
                        msg = "Chyba v CardDisconnectPowerDownDelay.";
                        if (!elevated)
                        {
                            return false;
                        }

                        regKey.SetValue("CardDisconnectPowerDownDelay", 8 * 60 * 60, RegistryValueKind.DWord);

                        RestartService("SCardSvr");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Stops the service if it is running, waits for Stopped, then starts it and waits for
        /// Running, with one timeout budget shared by both waits. WaitForStatus throws
        /// System.ServiceProcess.TimeoutException when its wait runs out, so a slow stop prevents
        /// the start.
        /// </summary>
        public static void RestartService(string serviceName, int timeoutMilliseconds = 5000)
        {
            using ServiceController service = new ServiceController(serviceName);
            int millisec1 = Environment.TickCount;
            TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
            if (service.Status == ServiceControllerStatus.Running)
            {
                service.Stop();
            }
            service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

            // count the rest of the timeout
            int millisec2 = Environment.TickCount;
            // The start wait gets what the stop phase left over: with 5000 ms and a stop that took
            // 1200 ms, the timeout becomes 3800 ms.
            timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (millisec2 - millisec1));

            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, timeout);
        }

        /// <summary>
        /// storeName "Root" (exact case) goes to CurrentUser\Root; any other string, such as "CA",
        /// goes to CurrentUser\CertificateAuthority. A file that cannot be read or a store failure
        /// is rethrown with the file and store names.
        /// </summary>
        public static void InstallCertificate(string storeName, string cerFileName)
        {
            try
            {
                X509Certificate2 cert = new X509Certificate2(cerFileName);

                using (X509Store store = storeName == "Root"
                    ? new X509Store(StoreName.Root, StoreLocation.CurrentUser)
                    : new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(cert);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("can't import {1} to store {0}", storeName, cerFileName), ex);
            }
        }

        /// <summary>
        /// Searches LocalMachine\Root, not the CurrentUser stores that InstallCertificate writes
        /// to. FindBySubjectName matches the text anywhere in the subject name, and validOnly false
        /// also counts expired or untrusted certificates.
        /// </summary>
        public static bool isCertificateInstalled(string subjectName)
        {
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                var certificates = store.Certificates.Find(X509FindType.FindBySubjectName, subjectName, false);
                return (certificates != null && certificates.Count > 0);
            }
        }

        /// <summary>
        /// Installs seven files from fromPath in a fixed order: one root into Root, then six CA
        /// certificates into CertificateAuthority. The first failing file throws, so later files
        /// are not installed while earlier ones stay installed.
        /// </summary>
        public static void InstallAllCertificates(string fromPath)
        {
            InstallCertificate("Root", Path.Combine(fromPath, "NCZI_RootCA-1.crt"));
            InstallCertificate("CA", Path.Combine(fromPath, "NCZI_ProtectionCA.crt"));
            InstallCertificate("CA", Path.Combine(fromPath, "NCZI_AuthCA-R1-1.crt"));
            InstallCertificate("CA", Path.Combine(fromPath, "NCZI_TechCA-R1-1.crt"));
            InstallCertificate("CA", Path.Combine(fromPath, "NCZI_HPRO_Authentication_CA_R1-3.crt"));
            InstallCertificate("CA", Path.Combine(fromPath, "NCZI_Tech_CA_R1-3.crt"));
            InstallCertificate("CA", Path.Combine(fromPath, "NCZI_HPRO_Protection_CA_R1-3.crt"));
        }

        private static void GetLocalMachineStoresNames()
        {
        }

        /// <summary>
        /// Collects every certificate whose Issuer contains "NCZI" (case-sensitive) from each store
        /// named under HKLM\SOFTWARE\Microsoft\SystemCertificates, plus My, in both LocalMachine
        /// and CurrentUser. Entries that share a store type and subject key collapse into one line.
        /// Lines are ordered by store type, then by key.
        /// </summary>
        public static string[] ListAllCertificates()
        {
            var certs = new List<(string StoreType, string SubjectKey, string Location, DateTime NotAfter)>();

            using (RegistryKey storesRegistryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\SystemCertificates", false))
            {
                // These are store names registered for LocalMachine; each is also opened under
                // CurrentUser.
                var storesNames = storesRegistryKey?.GetSubKeyNames() ?? new string[0];
                // My is appended so the personal store is always scanned; if the registry key is
                // absent, My is the only store visited.
                Array.Resize(ref storesNames, storesNames.Length + 1);
                storesNames[storesNames.Length - 1] = @"My";

                // Because Distinct ignores case, a registry-listed "MY" and the appended "My" give
                // one scan instead of two.
                var storesDistinctNames = storesNames.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); // Mono: názvy úložísk rozlišujú veľkosť písmen

                foreach (var storeName in storesDistinctNames)
                {
                    foreach (var sl in new string[] { "M", "U" })
                    {
                        // M and U are the location tags that later appear, sorted and joined,
                        // before the slash in each output line.
                        X509Store store = new X509Store(storeName, sl == "M" ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
                        try
                        {
                            store.Open(OpenFlags.ReadOnly);
                            var x509CertsEnum = store.Certificates.GetEnumerator();
                            while (x509CertsEnum.MoveNext())
                            {
                                X509Certificate2 cert = x509CertsEnum.Current;
                                if (cert.Issuer.Contains("NCZI"))
                                {
                                    string keyData = ExtractCertSubjectKey(cert);
                                    string certStore = GetCertStoreType(storeName);
                                    certs.Add((certStore, keyData, sl, cert.NotAfter));
                                }
                            }
                            store.Close();
                        }
                        catch (CryptographicException ex)
                        {
                            // A store that cannot be opened in one location is logged at debug
                            // level and skipped; other exception types are not caught here.
                            logger.Debug(ex, "Certificate store '{0}' could not be opened or accessed", storeName);
                        }
                    }
                }
            }

            // Grouping merges the same key found in both locations. Two certificates with the same
            // key also merge into one line that shows only the later NotAfter.
            var certDetails = certs
                .GroupBy(c => (c.StoreType, c.SubjectKey))
                .OrderBy(g => g.Key.StoreType)
                .ThenBy(g => g.Key.SubjectKey)
                .Select(g =>
                {
                    DateTime maxNotAfter = g.Max(c => c.NotAfter);
                    // For example, one key in both LocalMachine and CurrentUser Root gives
                    // "M+U/ROOT: <key>, <max NotAfter>", with the date in the current culture's
                    // short format.
                    return $"{string.Join("+", g.Select(c => c.Location).Distinct().OrderBy(l => l))}/{g.Key.StoreType}: {g.Key.SubjectKey}, {maxNotAfter.ToShortDateString()}";
                })
                .ToList();

            return certDetails.ToArray();
        }

        /// <summary>
        /// Builds the key "&lt;issuer simple name&gt;, &lt;SERIALNUMBER&gt;, &lt;CN&gt;";
        /// GetNameInfo with true returns the issuer's name, not the subject's. For example, issuer
        /// CN=Some CA with subject "CN=Test User, SERIALNUMBER=123" gives "Some CA, 123, Test
        /// User".
        /// </summary>
        private static string ExtractCertSubjectKey(X509Certificate2 cert)
        {
            string[] dnParts = cert.Subject.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);

            string serialNumber = dnParts.FirstOrDefault(p => p.StartsWith("SERIALNUMBER="))?.Replace("SERIALNUMBER=", "") ?? "";
            string commonName = dnParts.FirstOrDefault(p => p.StartsWith("CN="))?.Replace("CN=", "") ?? "";
            string subjectName = cert.GetNameInfo(X509NameType.SimpleName, true);

            string subjectKey = $"{subjectName}, {serialNumber}, {commonName}";
            // Trim removes empty slots only at the ends: no serial gives "Some CA, , Test User",
            // and no parts at all give an empty key.
            return subjectKey.Trim(' ', ',');
        }

        /// <summary>
        /// Every branch returns storeName.ToUpperInvariant(), so "Root", "root" and "ROOT" all
        /// group as ROOT.
        /// </summary>
        private static string GetCertStoreType(string storeName)
        {
            string storeNameUpper = storeName.ToUpperInvariant();

            if (storeNameUpper == "ROOT")
            {
                return "ROOT";
            }
            else if (storeNameUpper == "CA")
            {
                return "CA";
            }
            else if (storeNameUpper == "MY")
            {
                return "MY";
            }
            else
            {
                return storeNameUpper;
            }
        }

        /// <summary>
        /// Sends one client request over UDP 123 to the first address DNS returns for pool.ntp.org
        /// and reads the server's Transmit Timestamp as local time. Connect, send and receive each
        /// wait up to 3 s. A connect timeout throws TimeoutException, while DNS, send or receive
        /// failures surface as their own exceptions.
        /// </summary>
        public static DateTime GetNetworkTime()
        {
            const string ntpServer = "pool.ntp.org";

            // NTP message size (RFC 2030)  
            var ntpData = new byte[48];

            //Setting the Leap Indicator, Version Number and Mode values  
            ntpData[0] = 0x1B; //LI = 0 (no warning), VN = 3 (IPv4 only), Mode = 3 (Client Mode) 

            //The UDP port number assigned to NTP is 123  
            var ipEndPoint = new IPEndPoint(Dns.GetHostEntry(ntpServer).AddressList[0], 123);

            //NTP uses UDP  
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.SendTimeout = 3000; // Set a timeout for the send operation  
                socket.ReceiveTimeout = 3000; // Set a timeout for the receive operation   

                // Connect to the server synchronously  
                var asyncConnect = socket.BeginConnect(ipEndPoint, null, null);
                if (!asyncConnect.AsyncWaitHandle.WaitOne(3000)) // Wait for up to 3 seconds  
                {
                    try
                    {
                        socket.EndConnect(asyncConnect); // Attempt to end the connection to ensure resources are freed  
                    }
                    catch
                    {
                    }

                    socket.Close();
                    throw new System.TimeoutException("NTP server connection timed out"); // Throw exception if timed out  
                }

                // For UDP, connecting only fixes the default peer, so Send and Receive need no
                // address; Receive overwrites the same 48-byte buffer with the reply.
                socket.EndConnect(asyncConnect);
                socket.Send(ntpData);
                socket.Receive(ntpData);
            }

            //Offset to get to the "Transmit Timestamp" field (time at which the reply 
            //departed the server for the client, in 64-bit timestamp format."  
            const byte serverReplyTime = 40;

            //Get the seconds part  
            ulong intPart = BitConverter.ToUInt32(ntpData, serverReplyTime);
            //Get the seconds fraction  
            ulong fractPart = BitConverter.ToUInt32(ntpData, serverReplyTime + 4);

            //Convert From big-endian to little-endian  
            intPart = SwapEndianness(intPart);
            fractPart = SwapEndianness(fractPart);

            // Seconds become milliseconds, and the 32-bit fraction is scaled by 1000/2^32, so a
            // fraction of 0x80000000 adds 500 ms. Both products fit in ulong, since each part is
            // below 2^32.
            var milliseconds = intPart * 1000 + fractPart * 1000 / 0x100000000L;

            // The millisecond count is added to the NTP epoch in UTC.
            var ret = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds((long)milliseconds);

            // Converted with the machine's time zone, so callers compare it against local clock
            // readings.
            return ret.ToLocalTime();
        }

        /// <summary>
        /// Reverses the four bytes of the low 32 bits, e.g. 0x11223344 becomes 0x44332211, turning
        /// the big-endian wire order into the number's value; higher bits are ignored.
        /// </summary>
        static uint SwapEndianness(ulong x)
        {
            return (uint)(((x & 0x000000ff) << 24) +
                                   ((x & 0x0000ff00) << 8) +
                                   ((x & 0x00ff0000) >> 8) +
                                   ((x & 0xff000000) >> 24));
        }


        /// <summary>
        /// Task scheduler (windows)
        /// </summary>
        public static bool WinTaskExists(string name)
        {
            // Runs SCHTASKS /query for the task and treats exit code 0 as found. Any other exit
            // code, a process that did not start, or an exception (logged as a warning) gives
            // false.
            try
            {
                ProcessStartInfo processInfo = new ProcessStartInfo();
                processInfo.Arguments = "/query /TN \"" + name + "\"";
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processInfo.CreateNoWindow = true;
                processInfo.FileName = "SCHTASKS.EXE";
                Process proc = Process.Start(processInfo);
                proc?.WaitForExit();

                return proc != null && (proc.ExitCode == 0) ? true : false;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "WinTaskExists:" + name);
                return false;
            }
        }

        /// <summary>
        /// Task scheduler (windows)
        /// requires Elevated process
        /// </summary>
        public static bool WinTaskImport(string name, string xmlFile)
        {
            // With shell execute, the runas verb asks Windows for elevation before SCHTASKS
            // /create imports the task XML. A declined prompt makes Process.Start throw, which is
            // logged and returned as false, and any non-zero exit code also gives false.
            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.UseShellExecute = true;
            processInfo.WorkingDirectory = "C:\\Windows\\System32";
            processInfo.FileName = "SCHTASKS.EXE";
            processInfo.Verb = "runas";
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.CreateNoWindow = true;
            processInfo.Arguments = $"/create /TN \"{name}\" /XML \"{xmlFile}\"";
            try
            {
                Process proc = Process.Start(processInfo);
                proc?.WaitForExit();

                return proc != null && (proc.ExitCode == 0) ? true : false;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"WinTaskImport:{name}, from:{xmlFile}");
                return false;
            }
        }

        /// <summary>
        /// Task scheduler (windows)
        /// </summary>
        public static void WinTaskRun(string name)
        {
            // Starts the named task through SCHTASKS /RUN and waits only for SCHTASKS itself to
            // exit. Its exit code is not examined, and a failure to start the process throws to
            // the caller.
            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.Arguments = "/RUN /TN \"" + name + "\"";
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.CreateNoWindow = true;
            processInfo.FileName = "SCHTASKS.EXE";
            Process proc = Process.Start(processInfo);
            proc?.WaitForExit();
        }

        /// <summary>
        /// Registers the crypto, exchange and diag services and listens on serverPort on all IPv4
        /// interfaces without TLS. The Server is returned as object, and that same object must be
        /// passed to StopGrpcServer.
        /// </summary>
        public static object StartGrpcServer(NcziCryptoImpl cryptoImpl, NcziExchangeImpl exchangeImpl, NcziDiagImpl diagImpl, int serverPort, params Interceptor[] interceptors)
        {
            Server server = new Server();

            // The same interceptors array wraps each of the three services separately, so calls to
            // any of them pass through it.
            server.Services.Add(NcziCrypto.BindService(cryptoImpl).Intercept(interceptors));
            server.Services.Add(NcziExchange.BindService(exchangeImpl).Intercept(interceptors));
            server.Services.Add(NcziDiag.BindService(diagImpl).Intercept(interceptors));

            // All interfaces: the Talvatix Server reaches gRPC over the LAN (mDNS advertises this port); MdAuthInterceptor checks it.
            server.Ports.Add(new ServerPort("0.0.0.0", serverPort, ServerCredentials.Insecure));

            server.Start();

            return server;
        }

        /// <summary>
        /// Anything that is not a Server, null included, is ignored. Otherwise the caller blocks
        /// until ShutdownAsync completes.
        /// </summary>
        public static void StopGrpcServer(object server)
        {
            Server serverX = server as Server;

            if (serverX != null)
            {
                logger.Info("shutting down gRPC server");
                serverX.ShutdownAsync().Wait();
            }
        }
    }
}
