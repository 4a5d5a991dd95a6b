/*
 * Reads the installation's application ID, license and user ID from the registry, under one lock
 * per instance. The application ID comes only from the machine-wide hive and is cached after the
 * first read. License and user ID are looked up in the current user's hive first and then the
 * machine's.
 */
using DRWPF.SydeRio;
using ST.HighLevel;
using Microsoft.Win32;
using System;

namespace ST.Settings;

public class WindowsRegistrySettingsManager : IIDSettingsManager
{
	private Guid? applicationID_Cached;
	readonly IErrorLogger errorLogger;
	private readonly object lockObj = new();

	public WindowsRegistrySettingsManager(IErrorLogger errorLogger_)
	{
		errorLogger = errorLogger_;
	}
	
	/// <summary>
	/// With allowCached false the value is reread and the cache replaced. A missing or non-string
	/// value throws, and a string not in Guid form throws from the Guid constructor.
	/// </summary>
	public Guid GetApplicationID(bool allowCached = true)
	{
		lock (lockObj)
		{
			if (!allowCached || !applicationID_Cached.HasValue)
				using (var rk = OpenOrCreatePritezoRegKey(Registry.LocalMachine, false))
				{
					if (rk.GetValue("AppID") is not string val)
						throw new Exception("Bad installation. AppID is missing");
					applicationID_Cached = new Guid(val);
				}

			return applicationID_Cached.Value;
		}
	}

	/// <summary>
	/// Only a 16-byte binary value counts; any other length or type gives false and an empty Guid.
	/// </summary>
	public bool TryGetLicense(out Guid license)
	{
		lock (lockObj)
		{
			if (TryOpenPritezoRegKey_Read("Lic", out byte[]? lic) && lic!.Length == 16)
			{
				license = new Guid(lic);
				return true;
			}

			license = default;
			return false;
		}
	}

	public bool TryGetUserId(out string? userId)
	{
		lock (lockObj)
		{
			return TryOpenPritezoRegKey_Read("Use", out userId);
		}
	}

	/// <summary>
	/// When the key is absent it is created, and that key is writable whatever was asked.
	/// </summary>
	private static RegistryKey OpenOrCreatePritezoRegKey(RegistryKey localOrCurrentUsers, bool writable)
	{
		var rk = localOrCurrentUsers.OpenSubKey(@"SOFTWARE\Pritezo", writable);
		if (rk == null)
			rk = localOrCurrentUsers.CreateSubKey(@"SOFTWARE\Pritezo", RegistryKeyPermissionCheck.ReadWriteSubTree);
		return rk;
	}

	/// <summary>
	/// The machine hive is consulted only when the current user's key is absent, not when the key
	/// exists without the value. A value of another type than T reads as null, so the result is
	/// false.
	/// </summary>
	private static bool TryOpenPritezoRegKey_Read<T>(string subKey, out T? read) where T : class
	{
		RegistryKey? rk = null;
		try
		{
			rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Pritezo");
			if (rk == null)
				rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Pritezo");
			read = rk?.GetValue(subKey) as T;
			return read != null;
		}
		finally
		{
			rk?.Dispose();
		}
	}
}
