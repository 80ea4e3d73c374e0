using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.Workflow
{
	/// <summary>
	/// The <see cref="WorkflowExpressionEvaluator" /> class is used to execute a workflow expression directly by a server.
	/// </summary>
	public sealed class WorkflowExpressionEvaluator
	{
		/// <summary>
		/// Each thread has its own context stack, so a context pushed on one thread is invisible to
		/// others and must be set on the thread that evaluates.
		/// </summary>
		[ThreadStatic]
		private static Stack<object> s_contexts;

		private WorkflowExpressionEvaluator()
		{
		}


		/// <summary>
		/// Sets a context object.
		/// </summary>
		/// <param name="context">A context object.</param>
		/// <remarks>The context object determines the server that will be used to evaluate the expression. The context object can be a client proxy or server object that has been logged on already. If an expression is being evaluated on a client, the context must be a <see cref="DordeLix.Pivotal.Engine.ServerProxy.SystemClient" /> object. If an expression is being evaluated on a server, the context must be a <see cref="DordeLix.Pivotal.Engine.Server.SystemServer" /> object.
		/// <para>
		/// The context is stored on a stack of objects. Only the context object that is currently on the top of the stack can be used. To add an object to the top of the stack, call the <see cref="SetContext" /> method. To remove an object from the top of the stack, call the <see cref="RemoveContext" /> method.</para></remarks>
		/// <exception cref="ArgumentException"> The object being passed to <see cref="SetContext" /> is not valid.</exception>
		public static void SetContext(object context)
		{
			if (s_contexts == null)
			{
				// Created lazily because a thread-static initializer would run only for the first
				// thread.
				s_contexts = new Stack<object>();
			}

			if (context is DordeLix.Pivotal.Engine.ServerProxy.SystemClient || context is DordeLix.Pivotal.Engine.Server.SystemServer)
			{
				s_contexts.Push(context);
				return;
			}

			throw new ArgumentException(CoreResource.WorkflowExpressionInvalidContextObject, "context");
		}

		/// <summary>
		/// Removes the context object that is currently on the top of the stack.
		/// </summary>
		public static void RemoveContext()
		{
			// Throws if this thread never set a context or has already popped them all; calls must
			// pair with SetContext.
			s_contexts.Pop();
		}

		/// <summary>
		/// Evaluates a workflow expression in an encoded string format.
		/// </summary>
		/// <param name="encodedExpression">The workflow expression in an encoded string format.</param>
		/// <param name="resultType">A <see cref="BaseType" /> value defining the expected data type of the returned result.</param>
		/// <param name="variables">Workflow variables to use in the expression.</param>
		/// <returns>An object containing the result of the expression.</returns>
		/// <exception cref="ArgumentNullException">The encoded workflow expression cannot be null or empty.</exception>
		/// <exception cref="InvalidOperationException">The expression cannot be evaluated without a valid context object.</exception>
		public static object EvaluateExpression(string encodedExpression, BaseType resultType, params object[] variables)
		{
			if (string.IsNullOrEmpty(encodedExpression))
			{
				throw new ArgumentNullException("encodedExpression");
			}

			// The string is Base64 of the binary expression; bad Base64 throws FormatException
			// before the context is checked.
			byte[] expression = Convert.FromBase64String(encodedExpression);

			if (s_contexts == null || s_contexts.Count == 0)
			{
				throw new InvalidOperationException(CoreResource.WorkflowExpressionContextObjectMissing);
			}

			// Uses only the top of the stack, the most recently set context.
			return EvaluateExpression(s_contexts.Peek(), expression, variables, resultType);
		}

		/// <summary>
		/// Evaluates a workflow expression in a binary format.
		/// </summary>
		/// <param name="context">The context object that identifies the database and the current user on whose behalf you want to execute the expression.</param>
		/// <param name="expression">The workflow expression to evaluate.</param>
		/// <param name="variables">Dictionary of workflow variable names and their values.</param>
		/// <param name="resultType">A <see cref="BaseType" /> value defining the expected data type of the returned result.</param>
		/// <returns>An object containing the result of the expression.</returns>
		/// <exception cref="ArgumentNullException">No context or expression was provided.</exception>
		/// <exception cref="InvalidOperationException">The expression being executed was obtained from another server and it may contain unsupported values.</exception>
		public static object EvaluateExpression(object context, byte[] expression, IDictionary<string, object> variables, BaseType resultType)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			if (expression == null)
			{
				throw new ArgumentNullException("expression");
			}

			object[] variablesArray = null;
			if (variables != null && variables.Count > 0)
			{
				// Flattens the dictionary into name/value pairs, e.g. two variables give a
				// four-slot array [name1, value1, name2, value2].
				variablesArray = new object[variables.Count * 2];
				int index = 0;
				foreach (KeyValuePair<string, object> variable in variables)
				{
					variablesArray[index++] = variable.Key;
					variablesArray[index++] = variable.Value;
				}
			}

			return EvaluateExpression(context, expression, variablesArray, resultType);
		}

		private static object EvaluateExpression(object context, byte[] expression, object[] variables, BaseType resultType)
		{
			DordeLix.Pivotal.Engine.ServerProxy.SystemClient client = context as DordeLix.Pivotal.Engine.ServerProxy.SystemClient;
			DordeLix.Pivotal.Engine.Server.SystemServer server = context as DordeLix.Pivotal.Engine.Server.SystemServer;

			// Direct callers can pass any object, so the context type is checked again here.
			if (client == null && server == null)
			{
				throw new ArgumentException(CoreResource.WorkflowExpressionInvalidContextObject, "context");
			}

			if (variables != null)
			{
				// May return a converted copy; the caller's array is left unchanged.
				variables = ValidateVariables(variables);
			}

			object value;
			try
			{
				if (client != null)
				{
					IPrivate_SysClnt sysClnt = (IPrivate_SysClnt)client.IRSysClnt;
					value = sysClnt.private_EvaluateWorkflowExpression(expression, resultType, variables);
				}
				else
				{
					value = server.IRSystem.private_EvaluateWorkflowExpression(expression, resultType, variables);
				}
			}
			catch (COMException ex)
			{
				throw COMExceptionConverter.Convert(ex);
			}

			// Convert types as necessary.
			if (resultType == BaseType.Id)
			{
				// Id results come back as raw values and are wrapped here.
				return Id.Create(value);
			}

			// Database nulls are reported to callers as plain null.
			return value != DBNull.Value ? value : null;
		}

		/// <summary>
		/// Expects alternating name/value slots: names must be distinct non-blank strings and
		/// values limited to the listed primitive types, Id or null.
		/// </summary>
		private static object[] ValidateVariables(object[] variables)
		{
			// Check that we have pairs of values.
			if (variables.Length % 2 != 0)
			{
				throw new ArgumentException(CoreResource.WorkflowVariableArrayInvalid, "variables");
			}

			// Check the variable names.
			HashSet<string> variableNames = new HashSet<string>();
			for (int i = 0; i < variables.Length; i += 2)
			{
				string variableName = variables[i] as string;
				if (variableName == null || string.IsNullOrWhiteSpace(variableName))
				{
					throw new ArgumentException(CoreResource.WorkflowVariableNameInvalid, "variables");
				}
				else if (!variableNames.Add(variableName))
				{
					throw new ArgumentException(CoreResource.WorkflowVariableNameDuplicate, "variables");
				}
			}

			// Check the values and see if any Ids need to be converted.
			bool containsIdValues = false;
			for (int i = 1; i < variables.Length; i += 2)
			{
				object variableValue = variables[i];
				// Null is flagged with Ids because it also needs replacing, with DBNull, before
				// being passed to the server.
				if (variableValue == null || variableValue.GetType() == typeof(Id))
				{
					containsIdValues = true;
					continue;
				}

				Type type = variableValue.GetType();
				if (type != typeof(string) && type != typeof(byte) && type != typeof(int) && type != typeof(double) && type != typeof(bool) && type != typeof(DateTime) && type != typeof(byte[]) && type != typeof(DBNull))
				{
					throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowVariableTypeUnsupported, type.FullName), "variables");
				}
			}

			if (containsIdValues)
			{
				// Converts on a clone so the caller's array keeps its Id and null values.
				object[] variablesClone = (object[])variables.Clone();
				for (int i = 1; i < variables.Length; i += 2)
				{
					object variableValue = variables[i];
					if (variableValue == null)
					{
						variablesClone[i] = DBNull.Value;
					}
					else if (variableValue.GetType() == typeof(Id))
					{
						variablesClone[i] = ((Id)variableValue).ToByteArray();
					}
				}
				return variablesClone;
			}

			return variables;
		}

		/// <summary>
		/// Returns the unique set of workflow variables used in the given expression.
		/// </summary>
		/// <param name="expression">The workflow expression from which to obtain variables.</param>
		/// <returns>The unique set of workflow variable names used in the expression.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="expression"/> cannot be null.</exception>
		/// <exception cref="InvalidOperationException">The expression being parsed contains an unsupported element.</exception>
		public static ISet<string> GetVariableNames(byte[] expression)
		{
			if (expression == null)
			{
				throw new ArgumentNullException("expression");
			}

			HashSet<string> variableNames = new HashSet<string>();
			MemoryStream memoryStream = null;
			try
			{
				// Read-only view; the expression bytes are never changed.
				memoryStream = new MemoryStream(expression, false);
				using (BinaryReader reader = new BinaryReader(memoryStream, Encoding.Unicode))
				{
					// If the MemoryStream is created successfully, it is "owned" by the BinaryReader.
					memoryStream = null;

					// Skips the header: a 16-bit value then a 32-bit value, six bytes in all.
					reader.ReadUInt16();
					reader.ReadUInt32();

					while (reader.BaseStream.Position < reader.BaseStream.Length)
					{
						uint nodeTypeValue = reader.ReadUInt32();
						// Checks the raw tag before the cast, since any uint casts to the enum
						// without error.
						if (!Enum.IsDefined(typeof(NodeType), nodeTypeValue))
						{
							throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValue));
						}
						NodeType nodeTypeValueTyped = (NodeType)nodeTypeValue;

						switch (nodeTypeValueTyped)
						{
							case NodeType.Null:
								break;

							case NodeType.FixedString:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));

							case NodeType.Number:
								reader.ReadBytes(4);
								reader.ReadDouble();
								break;

							case NodeType.Date:
								reader.ReadInt16();
								reader.ReadUInt16();
								reader.ReadUInt16();
								reader.ReadBytes(2);
								break;

							case NodeType.Time:
								reader.ReadInt16();
								reader.ReadInt16();
								reader.ReadInt16();
								reader.ReadBytes(2);
								break;

							case NodeType.String:
								while (reader.ReadChar() != '\0');
								reader.ReadBytes(2);
								break;

							case NodeType.ScriptFieldRef:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));

							case NodeType.Variable:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));

							case NodeType.Expression:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));

							case NodeType.Property:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));

							case NodeType.Operator:
								reader.ReadUInt32();
								break;

							case NodeType.Integer:
								reader.ReadInt32();
								break;

							case NodeType.Boolean:
								reader.ReadInt32();
								break;

							case NodeType.Timestamp:
								reader.ReadInt16();
								reader.ReadUInt16();
								reader.ReadUInt16();
								reader.ReadUInt16();
								reader.ReadUInt16();
								reader.ReadUInt16();
								reader.ReadUInt32();
								break;

							case NodeType.UnaryPrefixOperator:
								reader.ReadUInt32();
								break;

							case NodeType.UnaryPostfixOperator:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));

							case NodeType.Function:
								reader.ReadUInt32();
								break;

							case NodeType.ForeignKeyFieldRef:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));

							case NodeType.RangeFieldRef:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));

							case NodeType.FieldRef:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));

							case NodeType.LeftParenthesis:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));

							case NodeType.RightParenthesis:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));

							case NodeType.Comma:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));

							case NodeType.TableId:
								reader.ReadBytes(8);
								break;

							case NodeType.ColumnId:
								reader.ReadBytes(8);
								reader.ReadBytes(8);
								break;

							case NodeType.NullValue:
								break;

							case NodeType.Id:
								reader.ReadBytes(8);
								break;

							case NodeType.Currency:
								reader.ReadBytes(4);
								reader.ReadDouble();
								break;

							case NodeType.DropDownChoice:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));

							case NodeType.Binary:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));

							case NodeType.File:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));

							case NodeType.WorkflowVariable:
								reader.ReadUInt32();
								reader.ReadUInt32();
								char c;
								// Name is read up to its null terminator; an empty name is an
								// error, and repeated names collapse in the set.
								StringBuilder name = new StringBuilder();
								do
								{
									c = reader.ReadChar();
									if (c != '\0')
									{
										name.Append(c);
									}
								} while (c != '\0');
								if (name.Length > 0)
								{
									variableNames.Add(name.ToString());
								}
								else
								{
									throw new InvalidOperationException(CoreResource.WorkflowVariableNameInvalid);
								}
								// Two trailing bytes follow the name terminator, as for String
								// nodes.
								reader.ReadBytes(2);
								break;

							default:
								throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.WorkflowExpressionUnsupportedNodeType, nodeTypeValueTyped.ToString()));
						}
					}
				}
			}
			finally
			{
				if (memoryStream != null)
				{
					memoryStream.Dispose();
				}
			}

			return variableNames;
		}

		/// <summary>
		/// Values are the wire tags, so the order must not change: Null is 0 and WorkflowVariable
		/// is 31.
		/// </summary>
		private enum NodeType : uint
		{
			Null, FixedString, Number, Date, Time, String, ScriptFieldRef, Variable, Expression, Property, Operator, Integer,
			Boolean, Timestamp, UnaryPrefixOperator, UnaryPostfixOperator, Function, ForeignKeyFieldRef, RangeFieldRef, FieldRef,
			LeftParenthesis, RightParenthesis, Comma, TableId, ColumnId, NullValue, Id, Currency, DropDownChoice, Binary, File, WorkflowVariable
		};
	}
}
