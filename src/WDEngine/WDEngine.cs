using System;
using System.Linq.Expressions;
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

using WDIO;
using WDUtilities;
using WDUPnP;

using System.Reflection;	// MethodInfo object

// WDEngine namespace:  Has all the classes specific to this application, and should
// not be able to be used in any other context.  Other components should be as isolated
// and stable as possible -- they could potentially be used for other applications.
namespace WDEngine
{
	/// <summary>
	/// Carries the volume and a raw unmanaged handle for a device event. Because the field is a
	/// pointer, setting it needs unsafe code.
	/// </summary>
	public class DeviceEventArgs
	{
		public String Volume;
		public unsafe void *Handle;
	};
	public class DeviceDiscoveryArgs
	{
		public HubInfo device;
	};
	public class DeviceUpdateArgs
	{
		public HubInfo device;
	};
}
