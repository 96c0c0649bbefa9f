using System;
using System.Reflection;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Creates the objects that implement an interface of the program.
	/// </summary>
	public static partial class DornenoObjectManager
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

		/// <summary>
		/// Creates the plug-in that implements interfaceType: the first class of the loaded
		/// assemblies that implements it and can be made without arguments, then calls its
		/// method sInitMethod with args. Null when there is none.
		/// </summary>
		public static object InstantiatePluggableObject(Type interfaceType, string sInitMethod, params object[] args)
		{
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] aTypes;
				try
				{
					aTypes = assembly.GetTypes();
				}
				catch (ReflectionTypeLoadException e)
				{
					aTypes = e.Types;
				}
				foreach (Type type in aTypes)
				{
					if (type != null && type.IsClass && !type.IsAbstract && interfaceType.IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
						return InstantiatePluggableObject(interfaceType, type, sInitMethod, args);
				}
			}
			return null;
		}

		/// <summary>The plug-in that implements interfaceType (see above), without an init call.</summary>
		public static object InstantiatePluggableObject(Type interfaceType)
		{
			return InstantiatePluggableObject(interfaceType, null);
		}

		/// <summary>
		/// Creates the plug-in of an item that the global variable PLUGIN_&lt;key&gt; names (the
		/// full name of a class, with its assembly when it is another one), made with the item
		/// key and the App, when it implements interfaceType. Null when no plug-in is set.
		/// </summary>
		public static object CreateObjectInstanceUsingGlobalVar(string sKey, Type interfaceType, App app)
		{
			string sTypeName = app.Config.GetGlobalVar("PLUGIN_" + sKey).Trim();
			if (sTypeName.Length == 0)
				return null;
			Type type = Type.GetType(sTypeName, false, true);
			if (type == null)
			{
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					type = assembly.GetType(sTypeName, false, true);
					if (type != null)
						break;
				}
			}
			if (type == null || !interfaceType.IsAssignableFrom(type))
				throw new ArgumentException("PLUGIN_" + sKey + ": " + sTypeName + " is no class that implements " + interfaceType.FullName);
			return Activator.CreateInstance(type, sKey, app);
		}
	}
}
