/*
 * Exposes a gRPC service, derived from NcziCrypto.NcziCryptoBase, whose handlers pass requests to
 * an EhealthCryptoController for card-backed work: creating Esids, signing, decrypting, encrypting
 * and reading patient data. Handlers mostly log failures and rethrow them as RpcException with
 * StatusCode.Cancelled. Card operations go through Safe* methods that take a SemaphoreSlim with a
 * 90-second bounded wait. Most of them share MutexEsid, so they run one at a time, while
 * EncryptForNzis and ExtractPatientIdentifierFromEsid get a gate chosen by CardOpsPolicy. A SAML
 * token is kept per instance under a static lock and renewed near expiry or after a card change,
 * and PINs are held per professional identifier, DPAPI-protected, until Dispose wipes them.
 */
using BspConsulting.Security.SmartCards;
using CertificatesDll;
using Google.Protobuf;
using Grpc.Core;
using Iam.Client;
using Iam.Common;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.IdentityModel.Tokens;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using eHealth.Security.Esid;
using LazyCache;
using System.Threading;

namespace ValdaTro {
	public class NcziCryptoImpl: NcziCrypto.NcziCryptoBase, IDisposable {
		/// <summary>
		/// Returned by getKnownPin only when resolving the identifier throws; a null result instead
		/// means no identifier was found or no PIN is stored for it.
		/// </summary>
		public const string PinErrorNoCard = "!";
		private static Logger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Static, so token checks and renewals are serialized across all instances even though
		/// each instance keeps its own _token.
		/// </summary>
		private static readonly object TokenLock = new object();

		// Bounds Safe*Async waits so no IPC wait can hang forever.
		private static readonly TimeSpan SmartCardTimeout = TimeSpan.FromSeconds(90);

		/// <summary>
		/// A count of 1 admits one holder at a time; the Mutex* fields below alias this same
		/// object, so signing, XML signing, decryption and Esid creation all exclude one another,
		/// not just themselves.
		/// </summary>
		private static readonly SemaphoreSlim MutexEsid = new SemaphoreSlim(1);
		/// <summary>
		/// Count and maximum are int.MaxValue, so waits on it succeed at once and operations gated
		/// by it run concurrently.
		/// </summary>
		private static readonly SemaphoreSlim NoLock = new SemaphoreSlim(int.MaxValue, int.MaxValue);
		/// <summary>
		/// Must stay declared before the GateFor fields, because static initializers run in textual
		/// order and GateFor reads this value.
		/// </summary>
		private static readonly bool _strictCardOps = CardOpsPolicy.Strict;
		private static readonly SemaphoreSlim MutexSignByHealthProfessional =  MutexEsid;
		private static readonly SemaphoreSlim MutexSignXmlDocumentByHealthProfessional = MutexEsid;
		private static readonly SemaphoreSlim MutexDecryptDataForHealthProfessional = MutexEsid;
		/// <summary>
		/// The gate is chosen once at type initialization; changing CardOpsPolicy afterwards does
		/// not affect these fields.
		/// </summary>
		private static readonly SemaphoreSlim MutexEncryptForNzis = GateFor("EncryptForNzis");
		private static readonly SemaphoreSlim MutexExtractPatientIdentifierFromEsid = GateFor("ExtractPatientIdentifierFromEsid");

		/// <summary>
		/// Yields NoLock only when CardOpsPolicy.GateKindFor answers exactly "NoLock"; any other
		/// answer falls back to the shared MutexEsid.
		/// </summary>
		private static SemaphoreSlim GateFor(string op) {
			return CardOpsPolicy.GateKindFor(op, _strictCardOps) == "NoLock" ? NoLock : MutexEsid;
		}

		private bool _disposed;
		private EhealthCryptoController _ecc;
		private SecurityToken _token;
		/// <summary>
		/// DPAPI with CurrentUser scope and no extra entropy; the UTF-8 plaintext buffer is zeroed
		/// once protected, so only the protected bytes outlive the call.
		/// </summary>
		private static byte[] ProtectPin(string pin) {
			byte[] plaintext = Encoding.UTF8.GetBytes(pin);
			byte[] protectedPin = ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);
			Array.Clear(plaintext, 0, plaintext.Length);
			return protectedPin;
		}

		/// <summary>
		/// Must use the same CurrentUser scope as ProtectPin; the decrypted bytes are cleared after
		/// conversion to the returned string.
		/// </summary>
		private static string UnprotectPin(byte[] protectedPin) {
			byte[] plaintext = ProtectedData.Unprotect(protectedPin, null, DataProtectionScope.CurrentUser);
			string pin = Encoding.UTF8.GetString(plaintext);
			Array.Clear(plaintext, 0, plaintext.Length);
			return pin;
		}
		public PatientData allPatientData = PatientData.DemographiscData | PatientData.Address | PatientData.InsuranceData;
		/// <summary>
		/// Keyed by professional identifier; values are protected PIN bytes from ProtectPin, never
		/// plaintext.
		/// </summary>
		private readonly ConcurrentDictionary<string, byte[]> _pins = new ConcurrentDictionary<string, byte[]>();
		/// <summary>
		/// Per-instance cache holding the professional identifier for one minute, see
		/// SafeGetHealthProfessionalIdentifier.
		/// </summary>
		private IAppCache cache = new CachingService();

		public NcziCryptoImpl() {
			_logger.Info("creating EhealthCryptoController instance");
			_ecc = new EhealthCryptoController();
			_logger.Info("EhealthCryptoController instance created");
		}

		/// <summary>
		/// Repeat calls return at once via _disposed. TryRemove tolerates a key removed
		/// concurrently during enumeration, and each removed array is zeroed.
		/// </summary>
		public void Dispose() {
			if (_disposed) return;
			_disposed = true;
			_certIssuer?.Reset();
			_certIssuer = null;
			foreach (string key in _pins.Keys) {
				if (_pins.TryRemove(key, out byte[] removed)) {
					Array.Clear(removed, 0, removed.Length);
				}
			}
		}

		private EhealthCryptoController ecc {
			get { return _ecc; }
		}

		/// <summary>
		/// With no identifier given, it reads one from the card. Example: after rememberPin("1234",
		/// "A"), getKnownPin("A") unprotects and returns "1234"; an unknown "B" returns null.
		/// </summary>
		public string getKnownPin(string IdZdravotnehoPracovnika = null) {
			if (IdZdravotnehoPracovnika == null) {
				// ignore exceptions
				try
				{
					IdZdravotnehoPracovnika = SafeGetHealthProfessionalIdentifier();
				}
				catch
				{
					return PinErrorNoCard;
				}
			}
			// SafeGetHealthProfessionalIdentifier returns null instead of throwing on its own
			// failures, so this check is the usual failure path.
			if (IdZdravotnehoPracovnika == null) return null;
			if (!_pins.TryGetValue(IdZdravotnehoPracovnika, out byte[] protectedPin)) return null;
			return UnprotectPin(protectedPin);
		}
		/// <summary>
		/// Resolves the identifier like getKnownPin but returns silently on failure. A null or
		/// empty pin deletes the stored entry; any other pin replaces the earlier value.
		/// </summary>
		public void rememberPin(string pin, string IdZdravotnehoPracovnika = null) {
			if (IdZdravotnehoPracovnika == null)
			{
				// ignore exceptions
				try
				{
					IdZdravotnehoPracovnika = SafeGetHealthProfessionalIdentifier();
				}
				catch
				{
					return;
				}
			}
			if (IdZdravotnehoPracovnika == null) return;
			if (pin == null || pin.Length == 0) {
				_pins.TryRemove(IdZdravotnehoPracovnika, out _);
				return;
			}
			byte[] protectedPin = ProtectPin(pin);
			// Both the add and the update path store the same freshly protected array.
			_pins.AddOrUpdate(IdZdravotnehoPracovnika, protectedPin, (key, oldValue) => protectedPin);
		}

		private X509Certificate2 _certIssuer;
		/// <summary>
		/// Null until the token getter has loaded a certificate; DevResetToken never sets it.
		/// </summary>
		public X509Certificate2 CertIssuer() {
			return _certIssuer;
		}

		/// <summary>
		/// Each read may renew the token. The whole check and renewal run under TokenLock, so
		/// concurrent readers wait for a renewal in progress.
		/// </summary>
		public SecurityToken token {
			get {
				lock(TokenLock) {
					var smartCardChanged = false;
					if (_token != null) {
						using(var perf = new PerfTimeLogger("TokenValidation", MetricsRegistry.Ecc.Performance)) {
							// Renews when fewer than five minutes remain: with ValidTo four
							// minutes ahead, 4 < 5 drops the token.
							if ((_token.ValidTo - DateTime.UtcNow).TotalMinutes < 5) {
								_logger.Debug("token expires and so will be renewed");
								_token = null;
							} else if (!_ecc.IsTokenRelationshipToSmartCardValid(_token)) {
								_logger.Debug("that card was changed and token will be renewed");
								_token = null;
								smartCardChanged = true;
							}
						}
					}
					if (_token == null) {
						_logger.Info("requesting new token with GetSamlTokenForHealthProfessional");
						using(var perf = new PerfTimeLogger("GetSamlTokenForHealthProfessional", MetricsRegistry.Ecc.Performance)) {
							// The cast requires an IamAuthenticationToken from the controller; any
							// other SecurityToken type throws InvalidCastException.
							_token = (IamAuthenticationToken)_ecc.GetSamlTokenForProfessional(
									ConfigurationManager.AppSettings["TargetServiceIdentifier"]);
							// The certificate loads on the first fetch and after a card change,
							// not on renewals caused by expiry alone.
							if (_certIssuer == null || smartCardChanged) {
								_certIssuer = SCManager.GetHealthProfessionalCertificate(CertificatePurpose.eHealthSigning, CertificateStoreType.SmartCard);
								_logger.Debug(_certIssuer);
							}
						}
					}
					return _token;
				}
			}
		}

		/// <summary>
		/// Reading token here may renew it before SafeCreateEsid waits on its semaphore. A missing
		/// EHtalkMessage passes null, and any failure, a semaphore timeout included, becomes a
		/// Cancelled RpcException.
		/// </summary>
		public override async Task<EsidResponse> CreateEsid(EsidRequest request, ServerCallContext context) {
			// This default never reaches the response, because every failure path throws.
			var Esid = "error";

			try {
				_logger.Debug("call CreateEsid for {0}", request.IdZdravotnehoPracovnika);

				Esid = await SafeCreateEsid(request.IdZdravotnehoPracovnika, token, request.EHtalkMessage?.Buffer.ToStringUtf8());
			} catch (Exception e) {
				_logger.Error(e);
				throw new RpcException(new Status(StatusCode.Cancelled, e.Message));
			}
			return new EsidResponse { Esid = Esid };
		}

		public override Task<IdZdravotnehoPracovnikaResponse> GetHealthProfessionalIdentifier(Empty request, ServerCallContext context) {
			var idZdravotnehoPracovnika = "";
			try {
				idZdravotnehoPracovnika = SafeGetHealthProfessionalIdentifier();
				// A null identifier is turned into an exception so the client receives an
				// RpcException rather than an empty identifier.
				if (idZdravotnehoPracovnika == null) throw new Exception("SafeGetHealthProfessionalIdentifier returned null");
			} catch (Exception e) {
				_logger.Error(e);
				throw new RpcException(new Status(StatusCode.Cancelled, e.Message));
			}
			return Task.FromResult(new IdZdravotnehoPracovnikaResponse { IdZdravotnehoPracovnika = idZdravotnehoPracovnika });
		}

		public override Task<DataPacientaResponse> GetPatientData(Empty request, ServerCallContext context) {
			// Exceptions from EidManager propagate unchanged here, unlike in the other handlers.
			return EidManager.GetPatientInformationsAsync(ecc);
		}

		public override async Task<IdPacientaResponse> GetPatientIdentifier(Empty request, ServerCallContext context) {
			try {
				using (var perf = new PerfTimeLogger("GetPatientIdentifier", MetricsRegistry.Ecc.Performance)) {
					// Requests only insurance data, which carries IdJruz.
					var x = await EidManager.GetPatientInformationsAsync(ecc, PatientData.InsuranceData);
					return new IdPacientaResponse { IdPacienta = x.IdJruz };
				}
			} catch (RequestedOperationFailedException e) {
				_logger.Error(e);
				throw new RpcException(new Status(StatusCode.Cancelled, e.Message));
			} catch (Exception e) {
				_logger.Error(e);
				throw new RpcException(new Status(StatusCode.Cancelled, e.Message));
			}
		}

		/// <summary>
		/// Challenge-based confirmation needs both RequirePin and a non-empty challenge; otherwise
		/// RequirePin picks ConfirmationCode or ConfirmationTimestamp. IsPresent is true exactly
		/// when the controller returned non-null XML.
		/// </summary>
		public override Task<GetPatientPresenceConfirmationResponse> GetPatientPresenceConfirmation(GetPatientPresenceConfirmationRequest request, ServerCallContext context) {
			try {
				string confirmation = null;
				if (request.RequirePin && request.Chalenge != null && request.Chalenge.Length > 0) {
					confirmation = _ecc.GetPatientData(PatientData.None, PresenceConfirmationLevel.ConfirmationCodeWithChallenge, request.Chalenge);
				} else {
					confirmation = _ecc.GetPatientData(PatientData.None, request.RequirePin
						? PresenceConfirmationLevel.ConfirmationCode // vyžaduje PIN
						: PresenceConfirmationLevel.ConfirmationTimestamp); // vyžaduje len vloženie karty
				}

				return Task.FromResult(new GetPatientPresenceConfirmationResponse {
					IsPresent = confirmation != null,
					XmlConfirmation = confirmation
				});
			} catch (Exception e) {
				_logger.Error(e);
				throw new RpcException(new Status(StatusCode.Cancelled, e.Message));
			}
		}

		public override Task<Document> DecryptDataForHealthProfessional(Document request, ServerCallContext context) {
			try {
				// Blocks on the async decrypt. RpcExceptions it raises are caught below and
				// rethrown as a new RpcException carrying their message.
				byte[] buffer = SafeDecryptDataForHealthProfessional(request.Buffer.ToByteArray());
				return Task.FromResult(new Document { Buffer = ByteString.CopyFrom(buffer) });
			} catch (Exception e) {
				_logger.Error(e);
				throw new RpcException(new Status(StatusCode.Cancelled, e.Message));
			}
		}

		public override async Task<Empty> AskForPinNow(Empty request, ServerCallContext context) {
			try {
				// The signature of the fixed "test" bytes is discarded; only success or failure
				// reaches the caller.
				await SafeSignByHealthProfessional(Encoding.Default.GetBytes("test"));
			} catch (Exception e) {
				_logger.Error(e);
				throw new RpcException(new Status(StatusCode.Cancelled, e.Message));
			}
			return new Empty();
		}

		public override async Task<Document> SignByHealthProfessional(Document request, ServerCallContext context) {
			try {
				byte[] buffer = await SafeSignByHealthProfessional(request.Buffer.ToByteArray());
				return (new Document { Buffer = ByteString.CopyFrom(buffer) });
			} catch (Exception e) {
				_logger.Error(e);
				throw new RpcException(new Status(StatusCode.Cancelled, e.Message));
			}
		}

		public override Task<Document> SignXmlDocumentByHealthProfessional(SignDocument request, ServerCallContext context) {
			try {
				var xml = request.Doc.Buffer.ToStringUtf8();
				string signedXml;
				// Two timers run: this one and the one inside
				// SafeSignXmlDocumentByHealthProfessionalAsync under a different name.
				using (var perf = new PerfTimeLogger("SignXmlDocumentByHealthProfessional", MetricsRegistry.Ecc.Performance)) {
					signedXml = SafeSignXmlDocumentByHealthProfessional(xml);
				}
				return Task.FromResult(new Document { Buffer = ByteString.CopyFromUtf8(signedXml) });
			} catch (Exception e) {
				_logger.Error(e);
				throw new RpcException(new Status(StatusCode.Cancelled, e.Message));
			}
		}

		public override Task<Document> EncryptForNzis(Document request, ServerCallContext context) {
			try {
				byte[] buffer = SafeEncryptForNzis(request.Buffer.ToByteArray());
				// A null result is turned into an exception so the client never receives an empty
				// Document as success.
				if (buffer == null) throw new Exception("SafeEncryptForNzis returned null");
				return Task.FromResult(new Document { Buffer = ByteString.CopyFrom(buffer) });
			} catch (Exception e) {
				_logger.Error(e);
				throw new RpcException(new Status(StatusCode.Cancelled, e.Message));
			}
		}
		public override Task<MessageIdResponse> generateMessageId(Empty request, ServerCallContext context) {
			// The "D" format gives the 36-character hyphenated form.
			return Task.FromResult(new MessageIdResponse { Id =  Guid.NewGuid().ToString("D") });
		}
		public override Task<MessageIdResponse> generateId(GenerateIdRequest request, ServerCallContext context) {
			// A Day above zero selects the Tools.GenId overload taking a day; zero or negative
			// uses the parameterless one.
			return Task.FromResult(new MessageIdResponse { Id = request.Day > 0 ? Tools.GenId(request.Day) : Tools.GenId() });
		}

		public override Task<IdPacientaResponse> ExtractPatientIdentifierFromEsid(Document request, ServerCallContext context) {
			String ids = "";
			try {
				// The hash collection and signature status are discarded; only the patient
				// identifier is returned.
				SafeExtractPatientIdentifierFromEsid(request.Buffer.ToStringUtf8(),
					out ids, out CompositionHashCollection _, out EsidSignatureStatus _);
			} catch (Exception e) {
				// Failures are logged at Info and swallowed, so the client receives an empty
				// IdPacienta instead of an error.
				_logger.Info(e);
			}

			return Task.FromResult(new IdPacientaResponse { IdPacienta = ids });
		}

		/// <summary>
		/// Clears the token under TokenLock. With ObtainNew a replacement is fetched at once; a
		/// failure is logged and leaves _token null, so the next token read fetches again. The
		/// issuer certificate is not refreshed here.
		/// </summary>
		public override Task<Empty> DevResetToken(DevResetTokenRequest request, ServerCallContext context) {
			lock (TokenLock) {
				_logger.Warn("forgetting security token");
				_token = null;
				try {
					if (request.ObtainNew) {
						_logger.Warn("obtaining new security token, because requested");
						_token = _ecc.GetSamlTokenForProfessional(
							ConfigurationManager.AppSettings["TargetServiceIdentifier"]);
					} // else token update process runs in background as soon as it is required
				} catch (Exception e) {
					_logger.Error(e);
				}
			}
			return Task.FromResult(new Empty());
		}

		/// <summary>
		/// In-process counterpart of the EncryptForNzis handler: it logs and rethrows the original
		/// exception instead of converting it to RpcException.
		/// </summary>
		public byte[] EncryptForNzis(byte[] data) {
			try {
				using (var perf = new PerfTimeLogger("EncryptForNzis", MetricsRegistry.Ecc.Performance)) {
					byte[] buffer = SafeEncryptForNzis(data);
					if (buffer == null) throw new Exception("SafeEncryptForNzis returned null");
					return buffer;
				}
			} catch (Exception e) {
				_logger.Error(e);
				throw;
			}
		}
		/// <summary>
		/// Mirrors the GetPatientIdentifier handler, so in-process callers also receive
		/// RpcException on failure.
		/// </summary>
		public async Task<string> GetPatientIdentifierAsync() {
			try {
				using (var perf = new PerfTimeLogger("GetPatientIdentifier", MetricsRegistry.Ecc.Performance)) {
					var x = await EidManager.GetPatientInformationsAsync(ecc, PatientData.InsuranceData);
					return x.IdJruz;
				}
			} catch (RequestedOperationFailedException e) {
				_logger.Error(e);
				throw new RpcException(new Status(StatusCode.Cancelled, e.Message));
			} catch (Exception e) {
				_logger.Error(e);
				throw new RpcException(new Status(StatusCode.Cancelled, e.Message));
			}
		}
		public async Task<string> GetPatientPresenceConfirmationAsync(bool RequirePin) {
			// The fixed non-empty challenge means RequirePin true selects
			// ConfirmationCodeWithChallenge. A null context is accepted because the handler never
			// reads it.
			var rsp = await GetPatientPresenceConfirmation(new GetPatientPresenceConfirmationRequest {
				RequirePin = RequirePin, Chalenge = "Zadajte PIN"
			}, null);
			return rsp.XmlConfirmation;
		}

		/// <summary>
		/// The token arrives as a parameter, so renewal happens in the caller before the semaphore
		/// is taken. A timed-out wait throws before try, so Release runs only after a successful
		/// wait.
		/// </summary>
		public async Task<string> SafeCreateEsid(string identifier, SecurityToken token, string eHtalkMessage = null) {
			// ConfigureAwait(false) keeps the continuation off any captured synchronization
			// context; the blocking GetResult wrappers rely on this.
			if (!await MutexEsid.WaitAsync(SmartCardTimeout).ConfigureAwait(false))
				throw new TimeoutException("Smartcard operation timed out waiting for semaphore");
			try {
				using (var perf = new PerfTimeLogger("CreateEsid", MetricsRegistry.Ecc.Performance)) {
					return _ecc.CreateEsid(identifier, token, eHtalkMessage);
				}
			} finally {
				MutexEsid.Release();
			}
		}

		// Bounded-wait async counterpart of SafeSignXmlDocumentByHealthProfessional.
		public async Task<string> SafeSignXmlDocumentByHealthProfessionalAsync(string xml) {
			// This semaphore is MutexEsid, so the call waits behind any Esid creation, signing or
			// decryption in progress.
			if (!await MutexSignXmlDocumentByHealthProfessional.WaitAsync(SmartCardTimeout).ConfigureAwait(false))
				throw new TimeoutException("Smartcard operation timed out waiting for semaphore");
			try {
				using (var perf = new PerfTimeLogger("SignXmlDocumentByProfessional", MetricsRegistry.Ecc.Performance)) {
					return _ecc.SignXmlDocumentByProfessional(xml);
				}
			} finally {
				MutexSignXmlDocumentByHealthProfessional.Release();
			}
		}

		// Synchronous wrapper over the bounded async method; preserves existing (sync) handler/caller signature.
		public string SafeSignXmlDocumentByHealthProfessional(string xml)
			=> SafeSignXmlDocumentByHealthProfessionalAsync(xml).GetAwaiter().GetResult();

		/// <summary>
		/// Also aliases MutexEsid; callers are the AskForPinNow and SignByHealthProfessional
		/// handlers.
		/// </summary>
		private async Task<byte[]> SafeSignByHealthProfessional(byte[] data) {
			if (!await MutexSignByHealthProfessional.WaitAsync(SmartCardTimeout).ConfigureAwait(false))
				throw new TimeoutException("Smartcard operation timed out waiting for semaphore");
			try {
				using (var perf = new PerfTimeLogger("SignByHealthProfessional", MetricsRegistry.Ecc.Performance)) {
					return _ecc.SignByProfessional(data);
				}
			} finally {
				MutexSignByHealthProfessional.Release();
			}
		}

		/// <summary>
		/// The identifier is cached for one minute under a fixed key, so a card swap may go
		/// unnoticed for up to a minute. Errors are logged and turned into null.
		/// </summary>
		public string SafeGetHealthProfessionalIdentifier() {
			try {
				using (var perf = new PerfTimeLogger("GetHealthProfessionalIdentifier", MetricsRegistry.Ecc.Performance)) {
					string idZdravotnehoPracovnika = cache.GetOrAdd("GetHealthProfessionalIdentifier", () => {
						return _ecc.GetProfessionalIdentifier();
					}, TimeSpan.FromMinutes(1));
					return idZdravotnehoPracovnika;
				}
			} catch (Exception e) {
				_logger.Error(e);
				return null;
			}
		}

		/// <summary>
		/// Failures inside the critical section become RpcException, but a semaphore timeout stays
		/// a TimeoutException, because it is thrown before try.
		/// </summary>
		public async Task<byte[]> SafeDecryptDataForHealthProfessionalAsync(byte[] data) {
			if (!await MutexDecryptDataForHealthProfessional.WaitAsync(SmartCardTimeout).ConfigureAwait(false))
				throw new TimeoutException("Smartcard operation timed out waiting for semaphore");
			try {
				using (var perf = new PerfTimeLogger("DecryptDataForHealthProfessional", MetricsRegistry.Ecc.Performance)) {
					return ecc.DecryptDataForProfessional(data);
				}
			} catch (Exception e) {
				_logger.Error(e);
				throw new RpcException(new Status(StatusCode.Cancelled, e.Message));
			} finally {
				MutexDecryptDataForHealthProfessional.Release();
			}
		}

		// Synchronous wrapper over SafeDecryptDataForHealthProfessionalAsync, mirroring SafeSignXmlDocumentByHealthProfessional.
		public byte[] SafeDecryptDataForHealthProfessional(byte[] data)
			=> SafeDecryptDataForHealthProfessionalAsync(data).GetAwaiter().GetResult();

		public async Task<byte[]> SafeEncryptForNzisAsync(byte[] data) {
			// This gate may be NoLock, which lets concurrent encryptions proceed without waiting.
			if (!await MutexEncryptForNzis.WaitAsync(SmartCardTimeout).ConfigureAwait(false))
				throw new TimeoutException("Smartcard operation timed out waiting for semaphore");
			try {
				using (var perf = new PerfTimeLogger("EncryptForNzis", MetricsRegistry.Ecc.Performance)) {
					return _ecc.EncryptForNzis(data);
				}
			} finally {
				MutexEncryptForNzis.Release();
			}
		}
		public byte[] SafeEncryptForNzis(byte[] data)
			=> SafeEncryptForNzisAsync(data).GetAwaiter().GetResult();

		public async Task<(string patientIdentifier, CompositionHashCollection compositionsHashList, EsidSignatureStatus signatureStatus)>
				SafeExtractPatientIdentifierFromEsidAsync(string base64EncodedEsid) {
			// As with encryption, the gate may be NoLock depending on CardOpsPolicy.
			if (!await MutexExtractPatientIdentifierFromEsid.WaitAsync(SmartCardTimeout).ConfigureAwait(false))
				throw new TimeoutException("Smartcard operation timed out waiting for semaphore");
			try {
				using (var perf = new PerfTimeLogger("ExtractPatientIdentifierFromEsid", MetricsRegistry.Ecc.Performance)) {
					_ecc.ExtractPatientIdentifierFromEsid(base64EncodedEsid, out string patientIdentifier, out CompositionHashCollection collection, out EsidSignatureStatus status);
					return (patientIdentifier, collection, status);
				}
			} finally {
				MutexExtractPatientIdentifierFromEsid.Release();
			}
		}
		public void SafeExtractPatientIdentifierFromEsid(string base64EncodedEsid, out string patientIdentifier, out CompositionHashCollection compositionsHashList, out EsidSignatureStatus signatureStatus) {
			// Blocks until the async extraction finishes, then unpacks the tuple into the out
			// parameters.
			var extracted = SafeExtractPatientIdentifierFromEsidAsync(base64EncodedEsid).GetAwaiter().GetResult();
			patientIdentifier = extracted.patientIdentifier;
			compositionsHashList = extracted.compositionsHashList;
			signatureStatus = extracted.signatureStatus;
		}

		/// <summary>
		/// No semaphore is taken, so this runs concurrently with the gated operations; the same
		/// holds for the presence-confirmation handler's direct GetPatientData calls.
		/// </summary>
		public string SafeGetPatientData(PatientData personData, PresenceConfirmationLevel confirmationLevel = PresenceConfirmationLevel.None, string challenge = null) {
			using (var perf = new PerfTimeLogger("GetPatientData", MetricsRegistry.Ecc.Performance)) {
				return _ecc.GetPatientData(personData, confirmationLevel, challenge);
			}
		}


	}
}
