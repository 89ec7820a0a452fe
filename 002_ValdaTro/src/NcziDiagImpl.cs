using BspConsulting.Security.SmartCards;
using Grpc.Core;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ValdaTro.Diag;
using ValdaTro.SmartCardMonitoring;

namespace ValdaTro {
	public class NcziDiagImpl: NcziDiag.NcziDiagBase {
		private static Logger _logger = LogManager.GetCurrentClassLogger();

		private readonly IEndpointProbe _probe = new HttpClientEndpointProbe();

		public override async Task<StateResponse> State(None request, ServerCallContext context) {
			string esb = NcziExchangeImpl.EsbUrl, iam = NcziExchangeImpl.IamUrl;
			var esbReachable = _probe.IsReachableAsync(esb, CancellationToken.None);
			var iamReachable = _probe.IsReachableAsync(iam, CancellationToken.None);
			return new StateResponse {
				ConnectionParams = $"ESB: {esb}, IAM: {iam}, služba: {ConfigurationManager.AppSettings["TargetServiceIdentifier"]}",
				Online = NetworkInterface.GetIsNetworkAvailable(),
				Esb = await esbReachable,
				Iam = await iamReachable
			};
		}

		public override Task<VersionResponse> Version(None request, ServerCallContext context) {
			var assembly = Assembly.GetEntryAssembly() ?? typeof(NcziDiagImpl).Assembly;
			return Task.FromResult(new VersionResponse { Version = assembly.GetName().Version.ToString() });
		}

		/// <summary>Zruší príznak iba na čítanie na súboroch programu, aby ich aktualizácia mohla prepísať.</summary>
		public override Task<None> UnlockFileUpdate(None request, ServerCallContext context) {
			return Run("UnlockFileUpdate", () => {
				foreach (var file in Directory.GetFiles(Utils.GetExecutingDirectoryName(), "*", SearchOption.AllDirectories)) {
					var attributes = File.GetAttributes(file);
					if ((attributes & FileAttributes.ReadOnly) != 0) {
						File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
						_logger.Info("odomknutý súbor {0}", file);
					}
				}
			});
		}

		public override Task<None> Restart(None request, ServerCallContext context) {
			return Run("Restart", () => System.Windows.Forms.Application.Restart());
		}

		public override Task<None> Reboot(None request, ServerCallContext context) {
			return Run("Reboot", () => Process.Start(new ProcessStartInfo("shutdown.exe", "/r /f /t 0") {
				UseShellExecute = false, CreateNoWindow = true
			}));
		}

		public override Task<None> FixSmartCard(None request, ServerCallContext context) {
			return Run("FixSmartCard", () => {
				if (!Utils.WinTaskExists(Utils.SMARTCARD_FIX_TASK_NAME)) {
					Utils.WinTaskImport(Utils.SMARTCARD_FIX_TASK_NAME, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Utils.SMARTCARD_FIX_TASK_NAME + ".xml"));
				}
				Utils.WinTaskRun(Utils.SMARTCARD_FIX_TASK_NAME);
			});
		}

		private static Task<None> Run(string operation, Action action) {
			try {
				_logger.Warn("diag: {0}", operation);
				action();
				return Task.FromResult(new None());
			} catch (Exception e) {
				_logger.Error(e, operation);
				throw new RpcException(new Status(StatusCode.Cancelled, e.Message));
			}
		}

		/// <summary>Stav čítačiek a karty HPRO zo snímky SmartCardMonitorService.</summary>
		public SmartCardDiagnostics GetSmartCardDiagnostics() {
			var monitor = SmartCardMonitorService.Instance;
			if (monitor == null) {
				return new SmartCardDiagnostics { Error = "smartcard monitor not initialized" };
			}
			var snapshot = monitor.GetSnapshot();
			return new SmartCardDiagnostics {
				HproFound = snapshot.HproInserted,
				HproId = snapshot.HproId,
				HproAtr = snapshot.HproAtr,
				Error = snapshot.Error,
				Readers = snapshot.Readers.Select(r => new SmartCardReaderDiagnostics {
					Reader = r.Reader,
					CardPresent = r.CardPresent,
					CardName = r.CardName,
					Subject = r.Subject,
					IsHpro = r.IsHpro,
					UnknownCard = r.UnknownCard,
					Note = r.Note,
					Error = r.ProbeError
				}).ToList()
			};
		}

		/// <summary>Čítačky a karty podľa SmartCardManager (okno Informácie zvýrazní chybové slová).</summary>
		public string GetSmartCardInfo() {
			try {
				var manager = SmartCardManager.GetManager();
				var readers = manager.GetAvailableReaders();
				if (readers.Length == 0) return "čítačky: žiadne";
				var lines = readers.Select(r => r + ": " + (manager.CheckIfCardPresent(r) ? "karta HPRO" : "bez karty HPRO")).ToList();
				var error = SmartCardMonitorService.Instance?.GetSnapshot().Error;
				if (!string.IsNullOrEmpty(error)) lines.Add("monitor error: " + error);
				return string.Join("; ", lines);
			} catch (Exception e) {
				_logger.Warn(e, "GetSmartCardInfo");
				return "error: " + e.Message;
			}
		}
	}

	public class SmartCardDiagnostics {
		public bool HproFound { get; set; }
		public string HproId { get; set; }
		public string HproAtr { get; set; }
		public string Error { get; set; }
		public List<SmartCardReaderDiagnostics> Readers { get; set; } = new List<SmartCardReaderDiagnostics>();
	}

	public class SmartCardReaderDiagnostics {
		public string Reader { get; set; }
		public bool CardPresent { get; set; }
		public string CardName { get; set; }
		public string Subject { get; set; }
		public bool IsHpro { get; set; }
		public bool UnknownCard { get; set; }
		public string Note { get; set; }
		public string Error { get; set; }
	}
}
