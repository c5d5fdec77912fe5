/*
 * Connects to a network disk share through the Windows mpr.dll connection API for the lifetime of
 * the object, and cancels that connection on dispose or finalization. The constructor builds a
 * NetResource describing the share, passes it with the credentials to WNetAddConnection2, and
 * throws a Win32Exception carrying the native error code on failure. Only a successful call sets
 * the connected flag, which the dispose path checks before calling WNetCancelConnection2. The
 * nested NetResource class and enums mirror the native resource structure and its constants.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.InteropServices;

namespace ObmeNo.Core;

public class ConnectToSharedFolder : IDisposable
{
	readonly string? _networkName;
	/// <summary>
	/// Set only after WNetAddConnection2 returns zero, so a finalizer running on an object whose
	/// constructor threw cancels nothing.
	/// </summary>
	readonly bool _connected;

	[DllImport(dllName: "mpr.dll", EntryPoint = "WNetAddConnection2")]
	private static extern int WNetAddConnection2(NetResource? netResource, string? password, string? username, int flags);


	[DllImport(dllName: "mpr.dll", EntryPoint = "WNetCancelConnection2")]
	private static extern int WNetCancelConnection2(string? name, int flags, bool force);

	public ConnectToSharedFolder(string? networkName, NetworkCredential credentials)
	{
		_networkName = networkName;

		NetResource netResource = new()
		{
			Scope = ResourceScope.GlobalNetwork,
			ResourceType = ResourceType.Disk,
			DisplayType = ResourceDisplaytype.Share,
			RemoteName = networkName
		};

		// Example: Domain "CORP" and UserName "svc" give "CORP\svc"; a null or empty domain passes
		// the bare user name.
		var userName = string.IsNullOrEmpty(credentials.Domain) ? credentials.UserName : $"{credentials.Domain}\\{credentials.UserName}";

		// The native call returns 0 on success and a Win32 error code otherwise; flags of 0 do not
		// ask for the connection to be remembered across logons.
		var result = WNetAddConnection2(netResource, credentials.Password, userName, 0);

		if (result != 0)
		{
			throw new Win32Exception(result, "Error connecting to remote share");
		}

		_connected = true;
	}

	~ConnectToSharedFolder()
	{
		Dispose(false);
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Cancels by the same remote name with force set, so the connection is dropped even with open
	/// files; the disposing flag is not consulted, so the finalizer path makes the same native
	/// call.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (_connected)
		{
			WNetCancelConnection2(_networkName, 0, true);
		}
	}

	/// <summary>
	/// Sequential layout keeps the field order matching the native NETRESOURCE structure, so these
	/// fields must not be reordered.
	/// </summary>
	[StructLayout(layoutKind: LayoutKind.Sequential)]
	public class NetResource
	{
		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Win32")]
		public ResourceScope Scope;

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Win32")]
		public ResourceType ResourceType;

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Win32")]
		public ResourceDisplaytype DisplayType;

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Win32")]
		public int Usage;

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Win32")]
		public string? LocalName;

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Win32")]
		public string? RemoteName;

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Win32")]
		public string? Comment;

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Win32")]
		public string? Provider;
	}

	public enum ResourceScope : int
	{
		/// <summary>
		/// Later members count up from 1, so GlobalNetwork is 2, matching the native scope
		/// constants.
		/// </summary>
		Connected = 1,
		GlobalNetwork,
		Remembered,
		Recent,
		Context
	};

	public enum ResourceType : int
	{
		Any = 0,
		Disk = 1,
		Print = 2,
		Reserved = 8,
	}

	public enum ResourceDisplaytype : int
	{
		Generic = 0x0,
		Domain = 0x01,
		Server = 0x02,
		Share = 0x03,
		File = 0x04,
		Group = 0x05,
		Network = 0x06,
		Root = 0x07,
		Shareadmin = 0x08,
		Directory = 0x09,
		Tree = 0x0a,
		Ndscontainer = 0x0b
	}
}
