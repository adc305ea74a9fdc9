/*
 * Defines the usage-tracking types this library exposes to Windows Runtime callers, along with the
 * internal helpers behind them. ReachabilityStatusReader works out the connection state in two
 * steps: it first asks whether any network is available, then inspects the adapter of the internet
 * connection profile. UserSession and UsageInfoData are data contracts whose marked members
 * serialize under fixed names. Utilities holds one shared logger, configured once on first use of
 * any of its members. The remaining declarations describe the public WinRT surface (Usage, Timer,
 * UsageReachability, UsageInfo, DeviceInfo) and the interfaces that carry their members.
 */
using System;
using System.Threading;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.IO.IsolatedStorage;
using SAP.Supportability;
using SAP.Supportability.Logging;
using SAP.SecureStore;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Windows.Networking.Connectivity;

#pragma warning disable 1591

namespace SAP.Usage
{
	#region Class UsageInfoData
	/// <summary>
	/// Holds a start and a duration as text. Because EmitDefaultValue is false, a null Start or
	/// Duration is left out of the serialized output instead of being written as null. Agile
	/// marshaling with ThreadingModel.Both lets WinRT callers use an instance from any apartment
	/// without a proxy.
	/// </summary>
	[DataContract]
	[global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
	[global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	[global::Windows.Foundation.Metadata.ActivatableAttribute(0x30e0000)]
	public sealed class UsageInfoData : IUsageInfoClass
	{
		public UsageInfoData()
		{
		}

		[DataMember(Name = "start", Order = 13, EmitDefaultValue = false)]
		internal string Start { get; set; }

		[DataMember(Name = "duration", Order = 14, EmitDefaultValue = false)]
		internal string Duration { get; set; }
	}
	#endregion

	#region Class UsageReachability
	[global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
	[global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	[global::Windows.Foundation.Metadata.ActivatableAttribute(0x30e0000)]
	[global::Windows.Foundation.Metadata.StaticAttribute(typeof(IUsageReachabilityStatic), 0x30e0000)]
	internal sealed class ReachabilityStatusReader : IUsageReachabilityClass
	{
		#region Static

		public static ReachabilityStatus CurrentReachabilityStatus
		{
			get
			{
				// If no network interface is up, NotReachable is returned at once and no
				// connection profile is queried.
				bool isAvailable = NetworkInterface.GetIsNetworkAvailable();
				if(isAvailable == false)
					return ReachabilityStatus.NotReachable;

				// A null profile, or a profile without an adapter, also yields NotReachable. A
				// network that is up but has no internet connection profile is therefore reported
				// as offline.
				ConnectionProfile profile = NetworkInformation.GetInternetConnectionProfile();
				if (profile == null || profile.NetworkAdapter == null)
					return ReachabilityStatus.NotReachable;

				uint interfaceType = profile.NetworkAdapter.IanaInterfaceType;
				const uint C_CELLULAR = 243;
				const uint C_CELLULAR_3G = 244;

				// 243 and 244 are IANA interface type numbers for mobile broadband adapters. Every
				// other type falls to ReachableViaWiFi; for example, a wired Ethernet adapter
				// (IANA 6) and a Wi-Fi adapter (IANA 71) both report ReachableViaWiFi.
				if (interfaceType == C_CELLULAR || interfaceType == C_CELLULAR_3G)
				{
					return ReachabilityStatus.ReachableVia3G;
				}
				else
				{
					return ReachabilityStatus.ReachableViaWiFi;
				}
			}
		}
		#endregion
	}
	#endregion

	#region Class UserSession
	/// <summary>
	/// Only UserSessionId is a DataMember, so DataContractSerializer writes just the id. UsageInfo,
	/// Timestamp, Key, Type and AppSession exist in memory only.
	/// </summary>
	[DataContract]
	internal sealed class UserSession
	{
		public UserSession()
		{
			// Each new instance gets a fresh random id. DataContractSerializer does not run this
			// constructor when reading an instance back, so a deserialized session keeps its
			// stored id.
			this.UserSessionId = Guid.NewGuid();
		}

		[DataMember(Name = "userSessionId", Order = 1)]
		public System.Guid UserSessionId { get; set; }

		public UsageInfoData UsageInfo { get; set; }

		public DateTimeOffset Timestamp { get; set; }

		public String Key { get; set; }

		public String Type { get; set; }

		public AppSession AppSession { get; set; }
	}
	#endregion

	#region Class Utilities

	/// <summary>
	/// The static constructor runs once, before the first access to Logger or any log helper, so
	/// every caller shares the same configured logger.
	/// </summary>
	internal static class Utilities
	{
		#region constructor

		static Utilities()
		{
			// Sets DEBUG level and the in-memory trace destination on the facade's
			// ClientLogManager before the logger for this library's category is requested.
			SupportabilityFacade.Instance.ClientLogManager.SetLogLevel(ClientLogLevel.DEBUG);
			SupportabilityFacade.Instance.ClientLogManager.SetLogDestination(ClientLogDestinations.IN_MEMORY_TRACE);
			Logger = SupportabilityFacade.Instance.GetClientLogger("com.sap.smp.usage");
		}

		#endregion

		#region support for traces

		/// <summary>
		/// The private setter means only the static constructor assigns this.
		/// </summary>
		public static IClientLogger Logger { get; private set; }

		/// <summary>
		/// Each helper passes the message to Logger unchanged. Log lets the caller choose the
		/// level, while the other three fix it.
		/// </summary>
		public static void Log(ClientLogLevel clientLogLevel, string message)
		{
			Utilities.Logger.Log(clientLogLevel, message);
		}

		public static void LogInfo(string message)
		{
			Utilities.Logger.LogInfo(message);
		}

		public static void LogWarning(string message)
		{
			Utilities.Logger.LogWarning(message);
		}

		public static void LogError(string message)
		{
			Utilities.Logger.LogError(message);
		}
		#endregion
	}

	#endregion

	#region Other code files

	/// <summary>
	/// Members take implicit values 0 to 3 in the same order as NetworkStatus, so an integer cast
	/// between the two enums keeps the name; for example, ReachableVia3G is 1 in both.
	/// </summary>
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	internal enum ReachabilityStatus
	{
		ReachableViaWiFi,
		ReachableVia3G,
		NotReachable,
		ReachableViaCable,
	}

	/// <summary>
	/// Equals and GetHashCode are sealed overrides that WinRT callers reach through
	/// IDeviceInfoClass. ToString is exposed only through the explicit IStringable implementation.
	/// </summary>
	[DataContract]
	[global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
	[global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	public sealed class DeviceInfo : IDeviceInfoClass, global::Windows.Foundation.IStringable
	{
		private readonly DeviceInfo2 deviceInfo = UsageTracker.Instance.DeviceInformation;

 		public sealed override bool Equals([In] object obj) { DeviceInfo other = obj as DeviceInfo; return deviceInfo.Equals(other == null ? obj : other.deviceInfo); }
    
 		public sealed override int GetHashCode() { return deviceInfo.GetHashCode(); }

		string global::Windows.Foundation.IStringable.ToString() { return deviceInfo.ToString(); }
	}

	/// <summary>
	/// ExclusiveTo restricts this interface to DeviceInfo, and the Guid attribute fixes the
	/// interface id that WinRT uses to query for it.
	/// </summary>
	[global::Windows.Foundation.Metadata.ExclusiveTo(typeof(DeviceInfo))]
	[global::Windows.Foundation.Metadata.Guid(0x0cc9a086, 0xe90b, 0x5780, 0x74, 0x20, 0xdd, 0x1b, 0xb6, 0x69, 0x61, 0xe9)]
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	internal interface IDeviceInfoClass
	{
		[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification="WinMD generator Opt-In switch, refer BIOP.xml for details")]
		global::System.Boolean Equals([In] object obj);

		[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification="WinMD generator Opt-In switch, refer BIOP.xml for details")]
		global::System.Int32 GetHashCode();
	}

	/// <summary>
	/// Carries the start and stop operations of Timer as seen across the WinRT boundary.
	/// </summary>
	[global::Windows.Foundation.Metadata.ExclusiveTo(typeof(Timer))]
	[global::Windows.Foundation.Metadata.Guid(0xb3666a26, 0xe3c9, 0x5bda, 0x4c, 0x7f, 0xc0, 0x7d, 0xeb, 0xbd, 0xd6, 0xc5)]
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	internal interface ITimerClass
	{
		void StartTimer();
		void StopTimer();
	}

	[global::Windows.Foundation.Metadata.ExclusiveTo(typeof(Timer))]
	[global::Windows.Foundation.Metadata.Guid(0x8f89a8a3, 0xbfab, 0x5d7c, 0x50, 0xdc, 0xda, 0x5f, 0x2c, 0x53, 0x66, 0xc3)]
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	internal interface ITimerFactory
	{
		/// <summary>
		/// Overload gives each constructor its own ABI name, CreateTimer1 or CreateTimer2, so
		/// projections without overloading can call each by name.
		/// </summary>
		[global::Windows.Foundation.Metadata.Overload("CreateTimer1")]
		global::SAP.Usage.Timer CreateTimer([In] global::System.String key);

		[global::Windows.Foundation.Metadata.Overload("CreateTimer2")]
		global::SAP.Usage.Timer CreateTimer([In] global::System.String keyName, [In] global::System.DateTimeOffset startTime);
	}

	/// <summary>
	/// Instance members of Usage as seen from WinRT. The asynchronous ones return IAsyncAction or
	/// IAsyncOperation so that any projection can await them.
	/// </summary>
	[global::Windows.Foundation.Metadata.ExclusiveTo(typeof(Usage))]
	[global::Windows.Foundation.Metadata.Guid(0x96be67b7, 0xa6c9, 0x54d5, 0x67, 0x37, 0x11, 0xd1, 0x9c, 0x9b, 0x3d, 0x39)]
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	internal interface IUsageClass
	{
		[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="WinMD generator Opt-In switch, refer BIOP.xml for details")]
		global::Windows.Foundation.IAsyncAction ApplicationWillEnterBackgroundAsync();

		void ApplicationWillEnterForeground();

		[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="WinMD generator Opt-In switch, refer BIOP.xml for details")]
		global::Windows.Foundation.IAsyncOperation<global::System.Boolean> CheckExistenceAsync();

		[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="WinMD generator Opt-In switch, refer BIOP.xml for details")]
		global::Windows.Foundation.IAsyncAction DestroyAsync();

		[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="WinMD generator Opt-In switch, refer BIOP.xml for details")]
		global::Windows.Foundation.IAsyncOperation<global::System.String> GetReportsAsync();

		/// <summary>
		/// The period is a whole number of days as an unsigned 32-bit value, so negative values
		/// cannot be passed.
		/// </summary>
		void SetTimeFor3GUpload([In] global::System.UInt32 timeFor3GUploadInDays);

		void TimeStart([In] global::System.String key);

		[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="WinMD generator Opt-In switch, refer BIOP.xml for details")]
		global::Windows.Foundation.IAsyncAction UploadReportAsync();
	}

	[global::Windows.Foundation.Metadata.ExclusiveTo(typeof(UsageReachability))]
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	internal interface IUsageReachabilityClass
	{
	}

	[global::Windows.Foundation.Metadata.ExclusiveTo(typeof(UsageInfo))]
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	internal interface IUsageInfoClass
	{
	}

	/// <summary>
	/// Static member of UsageReachability. It reports NetworkStatus, whose numbering matches the
	/// internal ReachabilityStatus.
	/// </summary>
	[global::Windows.Foundation.Metadata.ExclusiveTo(typeof(UsageReachability))]
	[global::Windows.Foundation.Metadata.Guid(0x801f1798, 0x2d20, 0x5da6, 0x6b, 0x75, 0xd5, 0x5c, 0x33, 0x16, 0x56, 0xd7)]
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	internal interface IUsageReachabilityStatic
	{
		NetworkStatus CurrentReachabilityStatus { get; }
	}

	[global::Windows.Foundation.Metadata.ExclusiveTo(typeof(Usage))]
	[global::Windows.Foundation.Metadata.Guid(0x1fd4b7de, 0x4042, 0x5bd7, 0x64, 0x92, 0xa5, 0x95, 0xcd, 0x7f, 0xb3, 0x88)]
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	internal interface IUsageStatic
	{
		global::SAP.Usage.Usage Instance { get; }
	}

	/// <summary>
	/// Explicit values pin the numbering WinRT callers see, so reordering the members would not
	/// change what each number means.
	/// </summary>
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	public enum NetworkStatus
	{
		ReachableViaWiFi = 0,
		ReachableVia3G = 1,
		NotReachable = 2,
		ReachableViaCable = 3,
	}

	/// <summary>
	/// Because ActivatableAttribute names ITimerFactory, WinRT creates Timer objects through that
	/// factory, and the two constructors map to CreateTimer1 and CreateTimer2.
	/// </summary>
	[global::Windows.Foundation.Metadata.ActivatableAttribute(typeof(ITimerFactory), 0x30e0000)]
	[global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
	[global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	public sealed class Timer : ITimerClass, global::Windows.Foundation.IStringable
	{
		private readonly UsageTimer timer;

		public Timer([In] string key) { timer = new UsageTimer(key); }
		public Timer([In] string keyName, [In] global::System.DateTimeOffset startTime) { timer = new UsageTimer(keyName, startTime); }
		public void StartTimer() { timer.StartTimer(); }
		public void StopTimer() { timer.StopTimer(); }
		string global::Windows.Foundation.IStringable.ToString() { return timer.ToString(); }
	}

	/// <summary>
	/// Carries no ActivatableAttribute, unlike Timer and UsageInfo. WinRT callers therefore obtain
	/// a Usage object through the static Instance property declared by IUsageStatic.
	/// </summary>
	[global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
	[global::Windows.Foundation.Metadata.StaticAttribute(typeof(IUsageStatic), 0x30e0000)]
	[global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	public sealed class Usage : IUsageClass, global::Windows.Foundation.IStringable
	{
		public static global::SAP.Usage.Usage Instance { get; } = new Usage();

		public global::Windows.Foundation.IAsyncAction ApplicationWillEnterBackgroundAsync() { return UsageTracker.Instance.ApplicationWillEnterBackgroundAsync(); }
		public void ApplicationWillEnterForeground() { UsageTracker.Instance.ApplicationWillEnterForeground(); }
		public global::Windows.Foundation.IAsyncOperation<global::System.Boolean> CheckExistenceAsync() { return UsageTracker.Instance.CheckExistenceAsync(); }
		public global::Windows.Foundation.IAsyncAction DestroyAsync() { return UsageTracker.Instance.DestroyAsync(); }
		public global::Windows.Foundation.IAsyncOperation<global::System.String> GetReportsAsync() { return UsageTracker.Instance.GetReportsAsync(); }
		/// <summary>
		/// Matches SetTimeFor3GUpload in IUsageClass, taking the period in days.
		/// </summary>
		public void SetTimeFor3GUpload([In] uint timeFor3GUploadInDays) { UsageTracker.Instance.SetTimeFor3GUpload(timeFor3GUploadInDays); }
		public void TimeStart([In] string key) { UsageTracker.Instance.TimeStart(key); }
		public global::Windows.Foundation.IAsyncAction UploadReportAsync() { return UsageTracker.Instance.UploadReportAsync(); }
		string global::Windows.Foundation.IStringable.ToString() { return UsageTracker.Instance.ToString(); }
	}

	/// <summary>
	/// Activatable with a parameterless constructor, yet its status is a static property, so
	/// reading CurrentReachabilityStatus needs no instance.
	/// </summary>
	[global::Windows.Foundation.Metadata.ActivatableAttribute(0x30e0000)]
	[global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
	[global::Windows.Foundation.Metadata.StaticAttribute(typeof(IUsageReachabilityStatic), 0x30e0000)]
	[global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	public sealed class UsageReachability : IUsageReachabilityClass, global::Windows.Foundation.IStringable
	{
		public UsageReachability() { }
		public static NetworkStatus CurrentReachabilityStatus { get { return (NetworkStatus)ReachabilityStatusReader.CurrentReachabilityStatus; } }
		string global::Windows.Foundation.IStringable.ToString() { return ToString(); }
	}

	/// <summary>
	/// Public, activatable type for WinRT callers. It implements the same IUsageInfoClass interface
	/// as the internal UsageInfoData, which is the type that carries the serialized start and
	/// duration.
	/// </summary>
	[DataContract]
	[global::Windows.Foundation.Metadata.ActivatableAttribute(0x30e0000)]
	[global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
	[global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
	[global::Windows.Foundation.Metadata.Version(0x30e0000)]
	public sealed class UsageInfo : IUsageInfoClass, global::Windows.Foundation.IStringable
	{
		public UsageInfo() { }
		string global::Windows.Foundation.IStringable.ToString() { return ToString(); }
	}
	#endregion
}
