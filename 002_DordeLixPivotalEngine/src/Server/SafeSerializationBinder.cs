/*
 * Decides which types a .NET formatter may create during deserialization by checking each incoming
 * type name against fixed deny lists first and then against allow lists. BindToType runs
 * EnsureNotBlocked on the raw name. It then accepts an exact allowed name, an allowed prefix, any
 * System.Collections.Generic name, or an array whose element name is allowed, and throws
 * SerializationException for anything else. Accepted names go through ResolveType, which loads the
 * Type and passes it to EnsureTypeNotBlocked. That walk checks array elements and generic
 * arguments inside the resolved type against the same deny lists. All lists are static and this
 * class never modifies them after type initialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DordeLix.Pivotal.Engine.Server
{
	/// <summary>
	/// A serialization binder that prevents deserialization of dangerous types (CWE-502).
	/// Only allows known-safe .NET and framework types.
	/// </summary>
	public sealed class SafeSerializationBinder : SerializationBinder
	{
		/// <summary>
		/// One shared instance is enough because every list is static and no method keeps per-call
		/// state.
		/// </summary>
		private static readonly SafeSerializationBinder _instance = new SafeSerializationBinder();

		public static SafeSerializationBinder Instance { get { return _instance; } }

		// Fully-qualified type names that are safe to deserialize
		private static readonly HashSet<string> AllowedTypeNames = new HashSet<string>
		{
			// .NET primitive and value types
			"System.String", "System.Boolean", "System.Byte", "System.SByte",
			"System.Char", "System.Int16", "System.Int32", "System.Int64",
			"System.UInt16", "System.UInt32", "System.UInt64",
			"System.Single", "System.Double", "System.Decimal", "System.DateTime",
			"System.TimeSpan", "System.Guid", "System.DBNull", "System.IntPtr",
			"System.UIntPtr", "System.Version", "System.Type", "System.RuntimeType",
			"System.UnitySerializationHolder", "System.Reflection.RuntimeAssembly",

			// Common .NET collection and array types
			"System.Byte[]", "System.String[]", "System.Object[]", "System.Type[]", "System.Int32[]", "System.Int64[]",
			"System.Collections.Hashtable", "System.Collections.ArrayList",
			"System.Collections.SortedList", "System.Collections.Queue", "System.Collections.Stack",

			// .NET exception types
			"System.Exception", "System.SystemException", "System.ApplicationException",
			"System.ArgumentException", "System.ArgumentNullException", "System.ArgumentOutOfRangeException",
			"System.InvalidOperationException", "System.InvalidCastException", "System.NotSupportedException",
			"System.NotImplementedException", "System.NullReferenceException", "System.MissingMethodException",
			"System.IndexOutOfRangeException", "System.FormatException", "System.OverflowException",
			"System.ArithmeticException", "System.DivideByZeroException", "System.OutOfMemoryException",
			"System.StackOverflowException", "System.TimeoutException",
			"System.IO.IOException", "System.IO.FileNotFoundException",
			"System.IO.DirectoryNotFoundException", "System.IO.PathTooLongException",
			"System.Data.DataException", "System.Data.ConstraintException",
			"System.Data.DeletedRowInaccessibleException", "System.Data.DuplicateNameException",
			"System.Data.InRowChangingEventException", "System.Data.InvalidConstraintException",
			"System.Data.InvalidExpressionException", "System.Data.MissingPrimaryKeyException",
			"System.Data.NoNullAllowedException", "System.Data.ReadOnlyException",
			"System.Data.RowNotInTableException", "System.Data.VersionNotFoundException",
			"System.Runtime.InteropServices.COMException", "System.Runtime.InteropServices.ExternalException",
			"System.Reflection.TargetInvocationException", "System.Reflection.TargetException",
			"System.Reflection.AmbiguousMatchException",
			"System.Security.SecurityException", "System.UnauthorizedAccessException",
			"System.Runtime.Serialization.SerializationException",

			// .NET DataSet types
			"System.Data.DataTable", "System.Data.DataSet", "System.Data.DataColumn",
			"System.Data.DataRow", "System.Data.DataView", "System.Data.DataRelation",
			"System.Data.UniqueConstraint", "System.Data.ForeignKeyConstraint",
			"System.Data.PropertyCollection",
		};

		// Namespace prefixes for allowed framework types
		private static readonly string[] AllowedTypePrefixes = new string[]
		{
			"DordeLix.Pivotal.Engine.",
			"Pivotal.Core.",
			"Pivotal.Private.",
			"UxClient.",
			"System.Collections.Generic.List`1[[DordeLix.Pivotal.",
			"System.Collections.Generic.List`1[[Pivotal.",
			"System.Collections.Generic.Dictionary`2[[System.",
			"System.Collections.Generic.List`1[[System.",
		};

		// Types that must always be blocked (known deserialization gadget chains)
		private static readonly HashSet<string> BlockedTypeNames = new HashSet<string>
		{
			"System.Windows.Data.ObjectDataProvider",
			"System.Activities.Presentation.WorkflowDesigner",
			"System.Windows.ResourceDictionary",
			"System.Windows.Forms.AxHost+State",
			"System.Workflow.ComponentModel.Serialization.ActivitySurrogateSelector",
			"System.Runtime.Remoting.Channels.SoapServerFormatterSinkProvider",
			"System.Data.DataSet+DataSetSchemaImporterExtension",
			"System.Configuration.Install.AssemblyInstaller",
			"System.Activities.DynamicUpdate.DynamicUpdateMap",
			"System.Xaml.XamlReader",
			"Microsoft.VisualStudio.Text.Formatting.TextFormattingRunProperties",
		};

		// Namespace prefixes that should always be blocked
		private static readonly string[] BlockedNamespacePrefixes = new string[]
		{
			"System.Management.Automation.",
			"System.Windows.Data.",
			"System.Workflow.ComponentModel.",
			"System.Activities.",
			"System.Windows.Markup.",
			"Microsoft.VisualStudio.",
		};

		/// <summary>
		/// Blocked checks run before any allow check, so a name that matches both a deny entry and
		/// an allow rule is rejected.
		/// </summary>
		public override Type BindToType(string assemblyName, string typeName)
		{
			// Check blocked types first
			EnsureNotBlocked(typeName);

			// Check allowed types
			if (AllowedTypeNames.Contains(typeName))
			{
				// ResolveType can return null when the name does not load from the given assembly,
				// and that null is passed back to the caller unchanged.
				return ResolveType(typeName, assemblyName);
			}

			foreach (var allowedPrefix in AllowedTypePrefixes)
			{
				// Prefix matching is ordinal and case-sensitive. For example,
				// "System.Collections.Generic.List`1[[System.String, mscorlib]]" matches the
				// "System.Collections.Generic.List`1[[System." entry.
				if (typeName.StartsWith(allowedPrefix, StringComparison.Ordinal))
				{
					return ResolveType(typeName, assemblyName);
				}
			}

			// Allow generic collections (e.g., List<string>, Dictionary<string, object>)
			if (typeName.StartsWith("System.Collections.Generic.", StringComparison.Ordinal))
			{
				// For names accepted here, the generic arguments are checked only by ResolveType's
				// walk against the deny lists.
				return ResolveType(typeName, assemblyName);
			}

			// Allow arrays of allowed types
			if (typeName.EndsWith("[]", StringComparison.Ordinal))
			{
				// Strips exactly one trailing "[]". "System.Int16[]" gives "System.Int16", which
				// is in the allowed set, and "System.String[][]" gives "System.String[]", which is
				// also listed.
				var elementTypeName = typeName.Substring(0, typeName.Length - 2);
				if (AllowedTypeNames.Contains(elementTypeName) || IsAllowedPrefix(elementTypeName))
				{
					return ResolveType(typeName, assemblyName);
				}
			}

			// Block everything else
			throw new SerializationException(string.Format("Deserialization of type '{0}' is not allowed. " +
				"Add the type to SafeSerializationBinder whitelist if it is safe.", typeName));
		}

		/// <summary>
		/// Throws SerializationException on the first exact blocked name or blocked namespace
		/// prefix and otherwise returns normally. Nested types appear with '+', as in
		/// "System.Windows.Forms.AxHost+State".
		/// </summary>
		private static void EnsureNotBlocked(string typeName)
		{
			if (BlockedTypeNames.Contains(typeName))
			{
				throw new SerializationException(string.Format("Deserialization of type '{0}' is blocked for security reasons.", typeName));
			}

			foreach (var blockedPrefix in BlockedNamespacePrefixes)
			{
				if (typeName.StartsWith(blockedPrefix, StringComparison.Ordinal))
				{
					throw new SerializationException(string.Format("Deserialization of type '{0}' is blocked for security reasons.", typeName));
				}
			}
		}

		/// <summary>
		/// Recurses through element and argument types. For example, an int[][] unwraps twice
		/// before "System.Int32" itself is checked.
		/// </summary>
		private static void EnsureTypeNotBlocked(Type type)
		{
			if (type.IsArray)
			{
				EnsureTypeNotBlocked(type.GetElementType());
				return;
			}

			// For generic types the open definition's name, such as
			// "System.Collections.Generic.List`1", is checked, because a constructed type's
			// FullName embeds the full argument list and would not match exact entries.
			var name = type.IsGenericType ? type.GetGenericTypeDefinition().FullName : type.FullName;
			// FullName is null for some types, such as generic type parameters, and those are
			// skipped rather than checked.
			if (name != null)
			{
				EnsureNotBlocked(name);
			}

			if (type.IsGenericType)
			{
				foreach (var argument in type.GetGenericArguments())
				{
					EnsureTypeNotBlocked(argument);
				}
			}
		}

		private static Type ResolveType(string typeName, string assemblyName)
		{
			// Builds an assembly-qualified name from both parts. With throwOnError false, a name
			// that cannot be resolved yields null instead of an exception.
			var type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName), throwOnError: false);
			if (type != null)
			{
				// This second check on the loaded Type catches blocked types that are reachable
				// only as an array element or a generic argument.
				EnsureTypeNotBlocked(type);
			}
			return type;
		}

		/// <summary>
		/// Applies the same ordinal prefix test as the loop in BindToType, here to the element name
		/// of an array type.
		/// </summary>
		private bool IsAllowedPrefix(string typeName)
		{
			foreach (var prefix in AllowedTypePrefixes)
			{
				if (typeName.StartsWith(prefix, StringComparison.Ordinal))
				{
					return true;
				}
			}
			return false;
		}
	}
}
