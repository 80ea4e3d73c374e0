using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.Searches;
using Pivotal.Interop.Com;
using Pivotal.Private.Core;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    public class SearchTreeTests
    {
        // A COM object of any interface whose members answer from a name -> value map (property getters by their name).
        private sealed class Fake : RealProxy, IRemotingTypeInfo
        {
            private readonly Func<string, object[], object> m_answer;
            private Fake(Type type, Func<string, object[], object> answer) : base(type) { m_answer = answer; }
            public static T Of<T>(Func<string, object[], object> answer) { return (T)new Fake(typeof(T), answer).GetTransparentProxy(); }
            public static T Of<T>(Dictionary<string, object> values) { return Of<T>((name, args) => values.TryGetValue(name, out object v) ? v : null); }
            public string TypeName { get; set; }
            public bool CanCastTo(Type fromType, object o) { return true; }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                object result;
                if (call.MethodName == "GetHashCode") result = GetHashCode();
                else if (call.MethodName == "Equals") result = ReferenceEquals(GetTransparentProxy(), call.Args[0]);
                else
                {
                    result = m_answer(call.MethodName.StartsWith("get_", StringComparison.Ordinal) ? call.MethodName.Substring(4) : call.MethodName, call.Args);
                    Type type = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
                    if (result == null && type.IsValueType && type != typeof(void)) result = Activator.CreateInstance(type);
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        private static byte[] Write(QueryRootRNode root)
        {
            using (var stream = new MemoryStream())
            {
                var writer = new CArchiveWriter(stream);
                root.Serialize(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }

        [Fact]
        public void AdvancedDefinitionReadsBackAsWritten()
        {
            IRTable company = null;
            var fields = new Dictionary<byte, IRField>();
            company = Fake.Of<IRTable>(new Dictionary<string, object> { { "TableId", new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 } }, { "TableName", "Company" }, { "private_DisplayName", "Company" } });
            foreach (var f in new[] { Tuple.Create((byte)2, "Name", BaseType.String), Tuple.Create((byte)3, "Employees", BaseType.Integer) })
            {
                var dataType = Fake.Of<IRDataDictionary>(new Dictionary<string, object> { { "Id", new byte[] { 0, 0, 0, 0, 0, 0, 1, f.Item1 } }, { "Type", f.Item3 } });
                fields[f.Item1] = Fake.Of<IRField>(new Dictionary<string, object> { { "FieldId", new byte[] { 0, 0, 0, 0, 0, 0, 0, f.Item1 } },
                    { "FieldName", f.Item2 }, { "FieldLabel", f.Item2 }, { "UntranslatedFieldLabel", f.Item2 }, { "Table", company }, { "DataDictionary", dataType } });
            }
            UserProfile profile = UserProfile.Create(Fake.Of<IRUserSecurity>((name, args) =>
                name == "private_GetTable" ? (object)company : name == "private_GetFieldInfo" ? fields[((byte[])args[0])[7]] : null), null, null, null);

            var root = new QueryRootRNode { Table = Table.Create(company) };
            root.ChildNodes.Add(new ConditionChildRNode { Column = Column.Create(fields[2]), Operation = ConditionChildRNodeOperation.BeginsWith,
                ParameterType = ConditionChildRNodeParameterType.Fixed, ParameterValue = "Acme" });
            var employees = new ConditionChildRNode { Column = Column.Create(fields[3]), Operation = ConditionChildRNodeOperation.GreaterThan,
                ParameterType = ConditionChildRNodeParameterType.Open };
            employees.NodeType = LogicalOperatorType.Or;
            root.ChildNodes.Add(employees);
            byte[] written = Write(root);

            var back = new QueryRootRNode(new CArchiveReader(new MemoryStream(written)), profile);

            Assert.Equal("Company", back.Table.Name);
            Assert.Equal(2, back.ChildNodes.Count);
            var name = Assert.IsType<ConditionChildRNode>(back.ChildNodes[0]);
            Assert.Equal("Name", name.Column.Name);
            Assert.Equal(ConditionChildRNodeOperation.BeginsWith, name.Operation);
            Assert.Equal(ConditionChildRNodeParameterType.Fixed, name.ParameterType);
            Assert.Equal("Acme", name.ParameterValue);
            var second = Assert.IsType<ConditionChildRNode>(back.ChildNodes[1]);
            Assert.Equal("Employees", second.Column.Name);
            Assert.Equal(ConditionChildRNodeOperation.GreaterThan, second.Operation);
            Assert.Equal(LogicalOperatorType.Or, second.NodeType);
            Assert.Equal(written, Write(back));
        }
    }
}
