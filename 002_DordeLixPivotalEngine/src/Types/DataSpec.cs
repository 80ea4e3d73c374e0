using System;
using System.Collections.Generic;

namespace DordeLix.Pivotal.Engine.Types
{
	/// <summary>
	/// Declarative description of the rows a metadata collection builder needs: the server loads one
	/// DataTable per TableSpec.
	/// </summary>
	[Serializable]
	public class DataSpec
	{
		public List<TableSpec> TableSpecs { get; } = new List<TableSpec>();
	}

	[Serializable]
	public class TableSpec
	{
		public string TableName { get; set; }
		public List<string> ColumnNames { get; } = new List<string>();
		// Rows are kept only where this evaluates true; null keeps every row.
		public SpecExpression FilterExpression { get; set; }
	}

	public enum SpecExpressionOperator
	{
		Equal,
		IsNotNull
	}

	[Serializable]
	public abstract class SpecExpression
	{
	}

	[Serializable]
	public class ColumnSpecExpression : SpecExpression
	{
		public string TableName { get; set; }
		public string ColumnName { get; set; }
	}

	[Serializable]
	public class ConstantSpecExpression : SpecExpression
	{
		public object Value { get; set; }
	}

	[Serializable]
	public class UnarySpecExpression : SpecExpression
	{
		public SpecExpression Operand { get; set; }
		public SpecExpressionOperator Operator { get; set; }
	}

	[Serializable]
	public class BinarySpecExpression : SpecExpression
	{
		public SpecExpression LeftOperand { get; set; }
		public SpecExpressionOperator Operator { get; set; }
		public SpecExpression RightOperand { get; set; }
	}

	/// <summary>
	/// Keeps the child rows whose Child column matches the Parent column of a parent row passing
	/// ParentFilterExpression.
	/// </summary>
	[Serializable]
	public class LinkSpecExpression : SpecExpression
	{
		public ColumnSpecExpression Child { get; set; }
		public ColumnSpecExpression Parent { get; set; }
		public SpecExpression ParentFilterExpression { get; set; }
	}
}
