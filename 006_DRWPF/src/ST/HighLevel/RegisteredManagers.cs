/*
 * Holds one manager object per requested type and disposes them together, collecting any failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ST.HighLevel;

public sealed class RegisteredManagers : IRegisteredManagers, IDisposable
{
	readonly Dictionary<Type, object> registeredManagers = new();

	/// <summary>
	/// The key is T as written at the call, not the object's runtime type; registering the same T
	/// twice throws.
	/// </summary>
	public void Register<T>(T manager) where T : class
	{
		registeredManagers.Add(typeof(T), manager);
	}

	public T GetManager<T>() where T : class
	{
		// An unregistered T throws, unlike TryGetManager, which returns null.
		return (T) registeredManagers[typeof(T)];
	}

	public T? TryGetManager<T>() where T : class
	{
		return registeredManagers.TryGetValue(typeof(T), out var manager) ? (T) manager : null;
	}
	
	public void Dispose()
	{
		var exceptions = new List<Exception>();
		// Disposes in reverse of the dictionary's enumeration order, skipping entries that are not
		// IDisposable.
		foreach (var d in registeredManagers.Values.Reverse().Where(a => a != null).OfType<IDisposable>().ToArray()) //NOTE: Only so far that GetManager will never be called again
		{
			try
			{
				d.Dispose();
			}
			catch (Exception e)
			{
				exceptions.Add(e);
			}
		}
		
		// Every manager has been tried first; when any failed, the entries stay registered because
		// Clear is skipped.
		if(exceptions.Count!=0)
			throw new AggregateException(exceptions);

		registeredManagers.Clear();
	}
}
