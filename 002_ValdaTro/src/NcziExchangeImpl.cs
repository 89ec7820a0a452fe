using Grpc.Core;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ValdaTro {
	/// <summary>
	/// Volania služieb NCZI eZdravie: správa (NcziRequest) so službou, identitou zdravotníckeho pracovníka, ID správy,
	/// tokenom a obsahom ide POST-om na {ncziEsbUrl}/{služba}; odpoveď (NcziResponse) sa mapuje na ResultResponse.
	/// Každé volanie sa zapíše do calls\YYYY-MM\DD\{služba}_{HHmmss}_{idSprávy}\ a do riadku stats.csv.
	/// </summary>
	public class NcziExchangeImpl: NcziExchange.NcziExchangeBase {
		private static Logger _logger = LogManager.GetCurrentClassLogger();

		public const string JruzService = "DajJRUZIdentifikator_v1";
		/// <summary>
		/// Indexed by the numeric value of request.SearchType, so this order must match that enum.
		/// For example, 0 sends "FREE" and 2 sends "RC".
		/// </summary>
		private static readonly string[] JruzCodeNames = { "FREE", "DECRYPT", "RC", "ICO", "PZS", "ZDR_PR", "ZP" };

		/// <summary>
		/// One static client is shared by every call and every instance, so connections are reused
		/// across calls.
		/// </summary>
		private static readonly HttpClient Http = new HttpClient();
		private static readonly object StatsLock = new object();

		private readonly NcziCryptoImpl _crypto;
		// pacienti, pri ktorých sa vyžaduje potvrdenie prítomnosti: idPatient → text výzvy na PIN
		private readonly ConcurrentDictionary<string, string> _requirePresence = new ConcurrentDictionary<string, string>();
		// spôsob potvrdenia prítomnosti z menu tray: 0 = PPP, 1 = eID, 100 = PIN z karty; bez PIN-u = len vloženie karty
		public int PresenceConfirmation = 100;
		public bool PresenceWithoutPin;

		public NcziExchangeImpl(NcziCryptoImpl cryptoImpl) {
			_crypto = cryptoImpl;
		}

		/// <summary>Adresa ESB (služby NCZI): EZDRAVIE_NCZI_ESB_URL, appSettings ncziEsbUrl, inak produkcia.</summary>
		public static string EsbUrl => Setting("EZDRAVIE_NCZI_ESB_URL", "ncziEsbUrl", "https://esb.nczi.example/ezdravie");

		/// <summary>Adresa IAM (vydavateľ tokenov): EZDRAVIE_NCZI_IAM_URL, appSettings ncziIamUrl, inak produkcia.</summary>
		public static string IamUrl => Setting("EZDRAVIE_NCZI_IAM_URL", "ncziIamUrl", "https://iam.nczi.example/sts");

		/// <summary>
		/// The environment variable wins over appSettings, which wins over the default.
		/// Whitespace-only values count as unset. The value is read again on every access, so a
		/// changed variable applies to the next call.
		/// </summary>
		private static string Setting(string envVar, string configKey, string defaultValue) {
			var envValue = Environment.GetEnvironmentVariable(envVar);
			if (!string.IsNullOrWhiteSpace(envValue)) return envValue;
			var configValue = ConfigurationManager.AppSettings[configKey];
			if (!string.IsNullOrWhiteSpace(configValue)) return configValue;
			return defaultValue;
		}

		/// <summary>
		/// Yes overwrites any earlier prompt for the patient. No on an unknown patient does
		/// nothing. Reset drops every patient. Other values change nothing but are still logged.
		/// </summary>
		public override Task<Empty> RequirePresenceFor(RequirePresenceForRequest request, ServerCallContext context) {
			switch (request.Require) {
				case RequirePresenceForRequest.Types.RequirePresence.Yes:
					_requirePresence[request.IdPatient] = request.PinMsg;
					break;
				case RequirePresenceForRequest.Types.RequirePresence.No:
					_requirePresence.TryRemove(request.IdPatient, out _);
					break;
				case RequirePresenceForRequest.Types.RequirePresence.Reset:
					_requirePresence.Clear();
					break;
			}
			_logger.Info("RequirePresenceFor {0}: {1}", request.IdPatient, request.Require);
			return Task.FromResult(new Empty());
		}

		public override Task<ResultResponse> Send(SendRequest request, ServerCallContext context) {
			return CallAsync(request.Service, request.Identity, request.IdPatient, request.IdMsg, request.Content);
		}

		public override Task<ResultResponse> Receive(ReceiveRequest request, ServerCallContext context) {
			// Receive has no identity and no patient, so no presence check runs, and the
			// correlation id goes out as the message content.
			return CallAsync("Receive", null, "", "", request.CorrelationId);
		}

		public override async Task<ResultResponse> getJruzId(JruzRequest request, ServerCallContext context) {
			// A SearchType outside 0..6 throws here, before CallAsync, so it is not turned into an
			// RpcException.
			var content = new XElement("DajJRUZIdentifikator",
				new XElement("TypVyhladavania", JruzCodeNames[(int)request.SearchType]),
				new XElement("Hodnota", request.Search),
				new XElement("IdPacienta", request.IdPatient),
				new XElement("SearchId", request.SearchId),
				new XElement("ResultOid", request.ResultOid));
			var result = await CallAsync(JruzService, request.Identity, request.IdPatient, "", content.ToString(SaveOptions.DisableFormatting));
			// Only a successful answer is reduced to the JRUZ_ID value. On error the raw content
			// and messages pass through unchanged.
			if (result.Code == "") {
				result.Content = Value(result.Content, "JRUZ_ID");
			}
			return result;
		}

		public async Task<string> _DajRodneCisloPrZS_GW_v2(Identity identity, string jruzId) {
			return Value(await ServiceAsync("DajRodneCisloPrZS_GW_v2", identity, jruzId, new XElement("JRUZ_ID", jruzId)), "RodneCislo");
		}

		public async Task<string> _DajZP_PrZS_GW_v2(Identity identity, string jruzId) {
			var content = await ServiceAsync("DajZP_PrZS_GW_v2", identity, jruzId, new XElement("JRUZ_ID", jruzId));
			return (Value(content, "IdZP") + " " + Value(content, "NazovZP")).Trim();
		}

		public Task<string> DajPacientskySumarKontaktneUdaje(Identity identity, string jruzId) {
			return ServiceAsync("DajPacientskySumarKontaktneUdaje_v4", identity, jruzId, new XElement("SeidPacienta", "[[ESID]]"));
		}

		public Task<string> DajPacientskySumarEDS(Identity identity, string jruzId) {
			return ServiceAsync("DajPacientskySumarEDS_v2", identity, jruzId, new XElement("SeidPacienta", "[[ESID]]"));
		}

		public Task<string> DajPacientskySumar(Identity identity, string jruzId) {
			return ServiceAsync("DajPacientskySumar_v3", identity, jruzId, new XElement("SeidPacienta", "[[ESID]]"));
		}

		// Volanie služby pre pacienta; chyba NCZI je výnimka, inak obsah odpovede.
		private async Task<string> ServiceAsync(string service, Identity identity, string jruzId, XElement parameter) {
			// The root element is the service name without "_GW" and without the version suffix.
			// For example, "DajRodneCisloPrZS_GW_v2" becomes "DajRodneCisloPrZS", and
			// "DajPacientskySumar_v3" becomes "DajPacientskySumar". Split cuts at the first "_v",
			// so a name containing "_v" earlier is cut there.
			var content = new XElement(service.Replace("_GW", "").Split(new[] { "_v" }, StringSplitOptions.None)[0], parameter);
			var result = await CallAsync(service, identity, jruzId, "", content.ToString(SaveOptions.DisableFormatting));
			if (result.Code != "") {
				throw new Exception(result.Code + ": " + string.Join("; ", result.Messages.Select(m => m.Text)));
			}
			return result.Content;
		}

		private static string Value(string xml, string localName) {
			// Throws on empty or malformed XML. A missing element gives "". The root element
			// itself can match.
			return XElement.Parse(xml).DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == localName)?.Value ?? "";
		}

		private async Task<ResultResponse> CallAsync(string service, Identity identity, string idPatient, string idMsg, string content) {
			var started = DateTime.Now;
			var sw = Stopwatch.StartNew();
			// A generated id keeps both the messageId attribute and the record folder name
			// non-empty.
			if (string.IsNullOrEmpty(idMsg)) idMsg = Guid.NewGuid().ToString("D");
			var timings = new List<string>();
			var files = new CallFiles { RequestRaw = content };
			string hpro = null;
			int requestLen = 0, responseLen = 0;
			// Starts as true so that a failure before an answer is parsed is recorded as an error.
			bool error = true;
			try {
				hpro = _crypto.SafeGetHealthProfessionalIdentifier();
				if (identity == null) identity = new Identity();
				// An empty IdZPr falls back to the identifier read from the card, then to "".
				string idZPr = identity.IdZPr != "" ? identity.IdZPr : hpro ?? "";
				var token = _crypto.token;
				var message = new XElement("NcziRequest",
					new XAttribute("service", service),
					new XAttribute("messageId", idMsg),
					new XElement("Identity",
						new XAttribute("idZPr", idZPr), new XAttribute("idOUPzs", identity.IdOUPzs),
						new XAttribute("idSpec", identity.IdSpec), new XAttribute("spec", identity.Spec)),
					new XElement("Token",
						new XAttribute("id", token.Id),
						new XAttribute("validFrom", token.ValidFrom.ToUniversalTime().ToString("o")),
						new XAttribute("validTo", token.ValidTo.ToUniversalTime().ToString("o"))));
				// Presence is confirmed only for patients registered through RequirePresenceFor
				// with Yes. A PIN is asked for only when a prompt text was given and
				// PresenceWithoutPin is off. Any PresenceConfirmation other than 0 or 1 is sent as
				// KARTA.
				if (!string.IsNullOrEmpty(idPatient) && _requirePresence.TryGetValue(idPatient, out string pinMsg)) {
					var presence = await _crypto.GetPatientPresenceConfirmation(new GetPatientPresenceConfirmationRequest {
						RequirePin = !PresenceWithoutPin && !string.IsNullOrEmpty(pinMsg), Chalenge = pinMsg
					}, null);
					if (!presence.IsPresent) throw new Exception("Prítomnosť pacienta nebola potvrdená.");
					message.Add(new XElement("PotvrdeniePritomnosti", new XAttribute("typ", PresenceConfirmation == 0 ? "PPP" : PresenceConfirmation == 1 ? "EID" : "KARTA"), presence.XmlConfirmation));
				}
				// Placeholders are filled after presence is confirmed, so an ESID is created only
				// for a confirmed patient. The prepare timing includes the wait for the PIN.
				message.Add(new XElement("Content", await FillPlaceholdersAsync(content, idZPr, idPatient, token)));
				timings.Add("prepare=" + sw.ElapsedMilliseconds);

				files.RequestMessage = message.ToString();
				requestLen = Encoding.UTF8.GetByteCount(files.RequestMessage);
				long sent = sw.ElapsedMilliseconds;
				string responseText;
				using (var response = await Http.PostAsync(EsbUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(service),
						new StringContent(files.RequestMessage, Encoding.UTF8, "application/xml"))) {
					// Any HTTP status is accepted. A body that is not XML makes XElement.Parse
					// throw and ends as Cancelled below.
					responseText = await response.Content.ReadAsStringAsync();
				}
				timings.Add("sendreceive=" + (sw.ElapsedMilliseconds - sent));
				files.Response = responseText;
				responseLen = Encoding.UTF8.GetByteCount(responseText);

				var answer = XElement.Parse(responseText);
				var result = new ResultResponse {
					Code = (string)answer.Attribute("code") ?? "",
					Content = (string)answer.Element("Content") ?? ""
				};
				foreach (var m in answer.Elements("Message")) {
					result.Messages.Add(new ResultMessage { Code = (string)m.Attribute("code") ?? "", Text = (string)m.Attribute("text") ?? "" });
				}
				// A non-empty code attribute marks an NCZI error. The body is then kept under
				// ErrorResponse instead of Response.
				error = result.Code != "";
				if (error) {
					files.ErrorResponse = result.Code + " " + string.Join("; ", result.Messages.Select(m => m.Text)) + "\n" + responseText;
					files.Response = null;
				}
				return result;
			} catch (Exception e) {
				_logger.Error(e, "NCZI {0} {1}", service, idMsg);
				files.Exception = e.ToString();
				// An RpcException passes through unchanged. HttpRequestException maps to
				// Unavailable and TaskCanceledException to DeadlineExceeded. Everything else maps
				// to Cancelled with the exception message, including an unconfirmed presence or an
				// unparsable answer.
				if (e is RpcException) throw;
				var status = e is HttpRequestException ? StatusCode.Unavailable
					: e is TaskCanceledException ? StatusCode.DeadlineExceeded : StatusCode.Cancelled;
				throw new RpcException(new Status(status, e.Message));
			} finally {
				// Runs on both success and failure. Record catches its own errors, so a logging
				// problem never replaces the call result.
				Record(service, idMsg, started, sw.ElapsedMilliseconds, hpro, error, requestLen, responseLen, timings, files);
			}
		}

		// [[NOW!]] = teraz, [[IDZPr]] = zdravotnícky pracovník, [[ESID]] = ESID pacienta vydaný kartou pracovníka
		private async Task<string> FillPlaceholdersAsync(string content, string idZPr, string idPatient, System.IdentityModel.Tokens.SecurityToken token) {
			// [[NOW!]] becomes local time with an offset, such as "…T14:03:09+01:00". [[IDZPr]] is
			// replaced before [[ESID]], and an ESID is requested only when its placeholder occurs.
			var filled = content
				.Replace("[[NOW!]]", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture))
				.Replace("[[IDZPr]]", idZPr);
			if (filled.Contains("[[ESID]]")) {
				filled = filled.Replace("[[ESID]]", await _crypto.SafeCreateEsid(idPatient, token));
			}
			return filled;
		}

		private static void Record(string service, string idMsg, DateTime started, long totalMs, string hpro, bool error,
				int requestLen, int responseLen, List<string> timings, CallFiles files) {
			try {
				// A call to DajPacientskySumar_v3 started at 14:03:09 goes to
				// calls\yyyy-MM\dd\DajPacientskySumar_v3_140309_{idMsg}. Calls with the same
				// service, second and message id share one folder, and the later call overwrites
				// the earlier files.
				string folder = Path.Combine(FileSystemCallsDataSource.GetCallsPath(),
					started.ToString("yyyy-MM", CultureInfo.InvariantCulture), started.ToString("dd", CultureInfo.InvariantCulture),
					SafeName(service) + "_" + started.ToString("HHmmss", CultureInfo.InvariantCulture) + "_" + SafeName(idMsg));
				Directory.CreateDirectory(folder);
				files.Timing = "total=" + totalMs + "\nhpro=" + hpro + "\n" + string.Join("\n", timings);
				foreach (var file in files.ToDictionary()) {
					File.WriteAllText(Path.Combine(folder, file.Key), file.Value);
				}

				// Timestamp,ServiceName,HasError,TotalMs,RequestLen,ResponseLen,[timing]...,MessageId
				var line = new List<string> {
					started.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture), service, error ? "1" : "0",
					totalMs.ToString(), requestLen.ToString(), responseLen.ToString()
				};
				// There are zero to two timing columns, depending on where the call stopped, so
				// the MessageId column has no fixed position.
				line.AddRange(timings);
				line.Add(idMsg);
				// The lock is static, so appends are serialized across all instances, but only
				// within this process.
				lock (StatsLock) {
					File.AppendAllText(StatsParser.GetStatsFilePath(), string.Join(",", line) + Environment.NewLine);
				}
			} catch (Exception e) {
				_logger.Warn(e, "záznam volania {0} {1}", service, idMsg);
			}
		}

		private static string SafeName(string name) {
			// Null becomes "", and every character that is invalid in a file name becomes '-'.
			return string.Concat((name ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
		}
	}
}
