using System;
using System.Reflection;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Creates the objects that implement an interface of the program.
	/// </summary>
	public static class DornenoObjectManager
	{
		/// <summary>
		/// Creates an object of implementationType, which must implement interfaceType, and calls
		/// its method sInitMethod (when given) with args.
		/// </summary>
		public static object InstantiatePluggableObject(Type interfaceType, Type implementationType, string sInitMethod, params object[] args)
		{
			if (!interfaceType.IsAssignableFrom(implementationType))
				throw new ArgumentException(implementationType.FullName + " does not implement " + interfaceType.FullName);

			object obj = Activator.CreateInstance(implementationType);
			if (!string.IsNullOrEmpty(sInitMethod))
			{
				try
				{
					implementationType.InvokeMember(sInitMethod, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, obj, args);
				}
				catch (TargetInvocationException e)
				{
					throw e.InnerException;
				}
			}
			return obj;
		}
	}
}
