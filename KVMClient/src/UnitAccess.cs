/*
 * Builds the Autofac container that the monitoring, scanning and SV2 members work through, and
 * hands it to IoCContainer. Instance creates the single object lazily under a lock, so the
 * constructor runs once until Dispose clears it. Those members resolve their collaborators from
 * IoCContainer.Instance on every call, so they need that container to still be set.
 * StartMonitoringAsync activates background discovery on its first call and resumes the monitor on
 * later calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using KVMClient.Internal;
using Extio3.Types;
using ServiceStack;
using ServiceStack.Text;
using Extio3.WebServiceModel;

namespace KVMClient
{
	/// <summary>
	/// Provides access to KVM units on a network. Expected to be used as a singleton.
	/// </summary>
	public sealed class UnitAccess : IDisposable
	{
		/// <summary>
		/// Exposes RestWebServiceClientBase.ValidateRemoteCertificate as a ready
		/// RemoteCertificateValidationCallback.
		/// </summary>
		public static readonly RemoteCertificateValidationCallback	ValidateRemoteCertificateDelegate = RestWebServiceClientBase.ValidateRemoteCertificate;

		static private readonly object singletonLock = new object();
		static private UnitAccess instance = null;

		/// <summary>
		/// True until the first StartMonitoringAsync call; chooses between activating discovery and
		/// resuming the monitor.
		/// </summary>
		private bool backgroundMonitoringFirstStart = true;
		
		private UnitAccess()
		{
			ServiceStack.Net40PclExportClient.Configure();
			JsConfig.IncludeTypeInfo = true;

			var containerBuilder = new ContainerBuilder();
			// No lifetime is set, so each resolve of these two interfaces yields a new
			// UnicastSsdpUnitContactClient.
			containerBuilder.Register<IUnitFirstContactClient>(componentContext =>
				{
					return new UnicastSsdpUnitContactClient();
				});
			containerBuilder.Register<IUnitContactClient>(componentContext =>
				{
					return new UnicastSsdpUnitContactClient();
				});
			// Resolvers must pass the named parameter uri, and uuid plus client for
			// IContextRetriever; Proxy is read at resolve time, so a later Proxy change reaches
			// only clients resolved afterwards.
			containerBuilder.Register<IRestWebServiceClient>((componentContext, parameterList) =>
				{
					return new RestWebServiceClientServiceJson(parameterList.Named<Uri>("uri"), Proxy);
				});
			containerBuilder.Register<IContextRetriever>((componentContext, parameterList) =>
				{
					var uuid = parameterList.Named<string>("uuid");
					var client = parameterList.Named<IRestWebServiceClient>("client");
					return new Extio3ContextRetriever(uuid, client);
				});
			containerBuilder.RegisterInstance(new ContextAndPresenceMonitor()).As<ContextAndPresenceMonitor>();
			containerBuilder.Register(c => new UnitsMonitor(c.Resolve<ContextAndPresenceMonitor>()))
				.SingleInstance();
			containerBuilder.Register(c => new SV2Controller(c.Resolve<UnitsMonitor>()))
				.SingleInstance();
			var urns = new [] { UnitURN.Extio3Tx };

			// Unix and macOS use the built-in provider; elsewhere one is loaded from a Windows
			// assembly beside this one, if that file exists.
			if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
			{
				containerBuilder.RegisterInstance(new UnitDiscoveryProviderNonWindows(urns)).As<IBackgroundUnitDiscoveryProvider>();
			}
			else
			{
				var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "KVMClient.Net.Windows.dll");
				if (File.Exists(path))
				{
					try
					{
						var asm = Assembly.LoadFile(path);
						// The first type implementing IBackgroundUnitDiscoveryProvider gets the
						// URN array as its only constructor argument; any failure is swallowed and
						// leaves no provider registered.
						var type = asm.GetTypes().FirstOrDefault(t => t.HasInterface(typeof(IBackgroundUnitDiscoveryProvider)));
						if (type != null)
						{
							var obj = Activator.CreateInstance(type, new object[] { urns });
							if (obj != null)
							{
								containerBuilder.RegisterInstance(obj).As<IBackgroundUnitDiscoveryProvider>();
							}
						}
					}
					catch (Exception)
					{
					}
				}
			}

			IoCContainer.Initialize(containerBuilder.Build());
		}
	
		static public UnitAccess Instance
		{
			get
			{
				if (instance == null)
				{
					lock (singletonLock)
					{
						if (instance == null)
							instance = new UnitAccess();
					}
				}
				return instance;
			}
		}

		public IUnitsMonitor Monitor
		{
			get
			{
				return IoCContainer.Instance.Resolve<UnitsMonitor>();
			}
		}

		/// <summary>
		/// Credentials are stored before roles are recomputed for all units, so the new roles use
		/// the new values.
		/// </summary>
		public Credentials SV2Credentials
		{
			set
			{
				IoCContainer.Instance.Resolve<SV2Controller>().Credentials = value;
				IoCContainer.Instance.Resolve<UnitsMonitor>().UpdateUserRoleForAllUnits();
			}
		}

		public string SV2Password
		{
			set
			{
				IoCContainer.Instance.Resolve<SV2Controller>().Password = value;
				IoCContainer.Instance.Resolve<UnitsMonitor>().UpdateUserRoleForAllUnits();
			}
		}

		public SV2Controller SV2Controller
		{
			get { return IoCContainer.Instance.Resolve<SV2Controller>(); }
		}


		public IWebProxy Proxy { get; set; } = null;

		public string AlternateCertificateValidationString { get; set; } = null;

		public async Task StartMonitoringAsync(CancellationToken cancellationToken)
		{
			var unitDiscoveryProvider = IoCContainer.Instance.Resolve<IBackgroundUnitDiscoveryProvider>();
			var monitor = IoCContainer.Instance.Resolve<UnitsMonitor>();
			if (backgroundMonitoringFirstStart)
			{
				unitDiscoveryProvider.ActivateBackgroundMonitoring(monitor.DiscoveryProgress);
				backgroundMonitoringFirstStart = false;
                // Task.Delay(0) completes at once, so this branch finishes synchronously.
                await Task.Delay(0);
			}
			else
			{
				await monitor.ResumeMonitoringAsync(cancellationToken).ConfigureAwait(false);
			}
		}
		
		public async Task StopMonitoringAsync(CancellationToken cancelToken)
		{
			var monitor = IoCContainer.Instance.Resolve<UnitsMonitor>();
			await monitor.SuspendMonitoringAsync(cancelToken).ConfigureAwait(false);
		}

		public async Task<int> ScanAddressRangeAsync(
			IPV4AddressRange addressRange, 
			CancellationToken cancellationToken, 
			TimeSpan unitContactMaxWait, 
			int maxConcurrentContactAttempts,
			IProgress<UnitDiscoveryEntry> discoveryProgress,
			IProgress<UnitIPProgressInfo> scanProgress)
		{
			var monitor = IoCContainer.Instance.Resolve<UnitsMonitor>();
			// Each found unit goes to both the monitor's DiscoveryProgress and the caller's
			// progress.
			var progress = new Progress<UnitDiscoveryEntry>((unit) =>
			{
				monitor?.DiscoveryProgress?.Report(unit);
				discoveryProgress?.Report(unit);
			});
			// Scans for both Tx and Rx URNs, while background discovery is registered for Tx only.
			return await AddressRangeScanner.ScanAsync(new List<string>() { UnitURN.Extio3Tx, UnitURN.Extio3Rx }, addressRange, cancellationToken, unitContactMaxWait,
				maxConcurrentContactAttempts, progress, scanProgress).ConfigureAwait(false);
		}

		/// <summary>
		/// Disposes the discovery provider if it is disposable, then the monitor, then the
		/// container, and clears the singleton so Instance builds a fresh one.
		/// </summary>
		public void Dispose()
		{
			if (instance != null)
			{
				lock (singletonLock)
				{
					if (instance != null)
					{
						(IoCContainer.Instance.Resolve<IBackgroundUnitDiscoveryProvider>() as IDisposable)?.Dispose();
						Monitor?.Dispose();
						IoCContainer.Dispose();
						instance = null;
					}
				}
			}
		}
	}
}
