using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using BspConsulting.Security.SmartCards;
using CertificatesDll;
using Iam.Client;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace ValdaTro
{
    public static class CardOpsPolicy
    {
        public static readonly HashSet<string> Unlockable
            = new HashSet<string>(StringComparer.Ordinal) { "EncryptForNzis" };

        /// <summary>
        /// Empty, whitespace or unparseable config values all count as strict. Only a clean "false"
        /// turns strict mode off.
        /// </summary>
        public static bool ParseStrict(string configValue)
        {
            if (string.IsNullOrWhiteSpace(configValue))
                return true;

            bool parsed;
            return bool.TryParse(configValue.Trim(), out parsed)
                 ? parsed
                 : true;
        }

        /// <summary>
        /// This is read from app settings on every access, so a config change is seen on the next
        /// call.
        /// </summary>
        public static bool Strict
        {
            get
            {
                return ParseStrict(
                    ConfigurationManager.AppSettings["SafeCardOps"]);
            }
        }

        /// <summary>
        /// "NoLock" is returned only when strict mode is off and the operation is in Unlockable.
        /// For example, ("EncryptForNzis", false) gives "NoLock", and ("EncryptForNzis", true)
        /// gives "MutexEsid".
        /// </summary>
        public static string GateKindFor(string op, bool strict)
        {
            return (!strict && Unlockable.Contains(op)) ? "NoLock" : "MutexEsid";
        }
    }

    public static class EidManager
    {
        /// <summary>
        /// Reads patient information
        /// </summary>
        public static async Task<DataPacientaResponse> GetPatientInformationsAsync(EhealthCryptoController ecc)
        {
            // The default request asks for birth number and individual data.
            return await GetPatientInformationsAsync(ecc, PatientData.BirthNumber | PatientData.Individual);
        }

        /// <summary>
        /// Reads patient information
        /// </summary>
        public static async Task<DataPacientaResponse> GetPatientInformationsAsync(
            EhealthCryptoController ecc, PatientData personData)
        {
            DataPacientaResponse result = new DataPacientaResponse();

            try
            {
                // Only one card read runs at a time across all callers of this class.
                await Mutex.WaitAsync().ConfigureAwait(false);

                // The card call blocks, so it runs on the thread pool to keep the awaiting caller
                // free.
                string response = await Task
                    .Run(() => ecc.GetPatientData(personData, PresenceConfirmationLevel.PresenceNotConfirmed))
                    .ConfigureAwait(false);

                // DTDs are prohibited and there is no resolver, so the card response cannot pull
                // in external entities.
                XmlDocument xmlDoc = new XmlDocument { XmlResolver = null };
                using (var reader = 
                    System.Xml.XmlReader.Create(new System.IO.StringReader(response), new System.Xml.XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    xmlDoc.Load(reader);
                }
                // local-name() matches regardless of namespace prefix. Only the first match is
                // used, and a missing element yields "".
                result.IdJruz = xmlDoc.SelectNodes("//*[local-name()='jruzIdentifier']").Item(0)?.InnerXml ?? "";
                result.Pco = xmlDoc.SelectNodes("//*[local-name()='personComputerNumber']").Item(0)?.InnerXml ?? "";
                result.Rc = xmlDoc.SelectNodes("//*[local-name()='birthNumber']").Item(0)?.InnerXml ?? "";
                result.IdMeaningless = xmlDoc.SelectNodes("//*[local-name()='personMeaninglessIdentifier']").Item(0)?.InnerXml ?? "";
            }
            catch (Exception ex)
            {
                Logger?.Error(ex);
                throw;
            }
            finally
            {
                Mutex.Release();
            }

            return result;
        }

        /// <summary>
        /// The count is 1, so this acts as a lock that works across await points.
        /// </summary>
        static readonly System.Threading.SemaphoreSlim Mutex =
            new System.Threading.SemaphoreSlim(1);

        static NLog.Logger Logger { get; } = NLog.LogManager.GetCurrentClassLogger();
    }
}
