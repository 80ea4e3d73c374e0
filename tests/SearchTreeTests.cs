/*
 * Round-trips a search tree through CArchiveWriter and CArchiveReader. A QueryRootRNode with
 * condition nodes is written to bytes and read back with the user profile, which resolves its
 * table and columns. The result is compared field by field and then rewritten to check the bytes
 * match exactly.
 */
using System;
using System.IO;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.Searches;
using Pivotal.Private.Core;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    public class SearchTreeTests
    {
        /// <summary>
        /// Flush runs before ToArray, so no bytes still held by the writer are lost.
        /// </summary>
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
            var profile = new SystemClient(new Uri("http://localhost:8080/"), "Sample").UserProfile;
            Table company = profile.GetMetaItem<Table>("Company");

            var root = new QueryRootRNode { Table = company };
            root.ChildNodes.Add(new ConditionChildRNode { Column = company.Columns["Company_Name"], Operation = ConditionChildRNodeOperation.BeginsWith,
                ParameterType = ConditionChildRNodeParameterType.Fixed, ParameterValue = "Acme" });
            // An Open condition carries no stored value.
            var created = new ConditionChildRNode { Column = company.Columns["Rn_Create_Date"], Operation = ConditionChildRNodeOperation.GreaterThan,
                ParameterType = ConditionChildRNodeParameterType.Open };
            // Or ties this condition to the one before it.
            created.NodeType = LogicalOperatorType.Or;
            root.ChildNodes.Add(created);
            byte[] written = Write(root);

            // The reader constructor takes the profile to turn stored references back into Table
            // and Column objects.
            var back = new QueryRootRNode(new CArchiveReader(new MemoryStream(written)), profile);

            Assert.Equal("Company", back.Table.Name);
            Assert.Equal(2, back.ChildNodes.Count);
            var name = Assert.IsType<ConditionChildRNode>(back.ChildNodes[0]);
            Assert.Equal("Company_Name", name.Column.Name);
            Assert.Equal(ConditionChildRNodeOperation.BeginsWith, name.Operation);
            Assert.Equal(ConditionChildRNodeParameterType.Fixed, name.ParameterType);
            Assert.Equal("Acme", name.ParameterValue);
            var second = Assert.IsType<ConditionChildRNode>(back.ChildNodes[1]);
            Assert.Equal("Rn_Create_Date", second.Column.Name);
            Assert.Equal(ConditionChildRNodeOperation.GreaterThan, second.Operation);
            Assert.Equal(LogicalOperatorType.Or, second.NodeType);
            // Rewriting the read-back tree gives identical bytes, so nothing was lost or
            // reordered.
            Assert.Equal(written, Write(back));

            // A fixed date condition whose value was left empty still reads back.
            var empty = new QueryRootRNode { Table = company };
            // A Fixed condition left without a value, which must still serialize and read back.
            empty.ChildNodes.Add(new ConditionChildRNode { Column = company.Columns["Rn_Create_Date"], Operation = ConditionChildRNodeOperation.LessThan,
                ParameterType = ConditionChildRNodeParameterType.Fixed });
            var emptyBack = new QueryRootRNode(new CArchiveReader(new MemoryStream(Write(empty))), profile);
            Assert.Equal("Rn_Create_Date", Assert.IsType<ConditionChildRNode>(Assert.Single(emptyBack.ChildNodes)).Column.Name);
        }
    }
}
