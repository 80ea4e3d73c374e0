/*
 * Checks that values written by StreamWriterHelper and CArchiveWriter read back unchanged through
 * the matching readers. RoundTrip writes, takes the bytes with or without compression and wraps
 * them in a StreamReaderHelper, so the theory runs both ways. Every read must come in the order
 * and form of its write. CArchive strings are checked in the writer's default and false-flagged
 * forms, past 255 characters and as null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Pivotal.Private.Core;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    public class StreamHelperTests
    {
        /// <summary>
        /// Compressed bytes are read through the stream constructor with true and plain ones
        /// through the byte-array constructor; the bytes are taken before the writer is disposed.
        /// </summary>
        private static StreamReaderHelper RoundTrip(Action<StreamWriterHelper> write, bool compress)
        {
            byte[] bytes;
            using (var writer = new StreamWriterHelper())
            {
                write(writer);
                bytes = writer.ToArray(compress);
            }
            return compress ? new StreamReaderHelper(new MemoryStream(bytes), true) : new StreamReaderHelper(bytes);
        }

        /// <summary>
        /// In the second row Name and Founded are DBNull, so nulls must survive, and the byte-array
        /// Company_Id serves later as a primary key column.
        /// </summary>
        private static DataTable SampleTable()
        {
            var table = new DataTable("Company");
            table.Columns.Add("Company_Id", typeof(byte[]));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Employees", typeof(int));
            table.Columns.Add("Founded", typeof(DateTime));
            table.Rows.Add(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, "Acme", 12, new DateTime(1999, 3, 4));
            table.Rows.Add(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, DBNull.Value, 7, DBNull.Value);
            return table;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EveryValueReadsBackAsWritten(bool compress)
        {
            var id = new byte[] { 0, 0, 0, 0, 0, 0, 0, 42 };
            var when = new DateTime(2021, 5, 6, 7, 8, 9, 10, DateTimeKind.Utc);
            using (var reader = RoundTrip(w =>
            {
                // Each write has a matching read in the same order below, so the two lists must
                // change together.
                w.Write(-123456); w.Write((short)-12); w.Write((ushort)65000); w.Write((byte)200);
                w.Write(true); w.Write(false); w.Write(id);
                // The empty string and null are written separately and must come back as "" and
                // null respectively.
                w.WriteAsCRString("Zürich \u4e2d\r\n"); w.WriteAsCRString(""); w.WriteAsCRString(null);
                w.WriteAsVariant(null, false); w.WriteAsVariant(DBNull.Value, true);
                w.WriteAsVariant(7, false); w.WriteAsVariant((short)3, false); w.WriteAsVariant(2.5, false);
                w.WriteAsVariant(12.75m, false); w.WriteAsVariant(9000000000L, false); w.WriteAsVariant((byte)9, false);
                w.WriteAsVariant("text", true); w.WriteAsVariant(true, false); w.WriteAsVariant(when, false);
                // The nullable DateTime is boxed as a plain DateTime, and the enum reads back as
                // its int value, 5 for Friday.
                w.WriteAsVariant((DateTime?)when, false); w.WriteAsVariant(id, false); w.WriteAsVariant(DayOfWeek.Friday, false);
                w.WriteAsVariant(new object[] { 1, "two", null, new byte[] { 3 } }, false);
                // The same table is written three times so it can be read three ways: as an
                // object, as a renamed keyed table, and through the list form.
                w.WriteAsVariant(SampleTable(), false);
                w.WriteAsVariant(SampleTable(), false);
                w.WriteAsVariant(SampleTable(), false);
                w.WriteAsVariant(when, false);
                // An exception record: the test reads the leading 2 and hands it to
                // ReadAsException, which must return an ArgumentException carrying the last string
                // as its message.
                w.Write(2); w.Write(true); w.Write(false); w.Write(unchecked((int)0x80070057)); w.WriteAsCRString("src"); w.WriteAsCRString("bad argument");
                // A leading 1 and false form a record that ReadAsException turns into null.
                w.Write(1); w.Write(false);
            }, compress))
            {
                Assert.Equal(-123456, reader.ReadInt());
                Assert.Equal((short)-12, reader.ReadShort());
                Assert.Equal((ushort)65000, reader.ReadUShort());
                Assert.Equal((byte)200, reader.ReadByte());
                Assert.True(reader.ReadBool());
                Assert.False(reader.ReadBool());
                Assert.Equal(id, reader.ReadBytes(8));
                Assert.Equal("Zürich \u4e2d\r\n", reader.ReadAsCRString());
                Assert.Equal("", reader.ReadAsCRString());
                Assert.Null(reader.ReadAsCRString());
                Assert.Null(reader.ReadAsObject());
                Assert.Same(DBNull.Value, reader.ReadAsObject());
                Assert.Equal(7, reader.ReadAsObject());
                Assert.Equal((short)3, reader.ReadAsObject());
                Assert.Equal(2.5, reader.ReadAsObject());
                Assert.Equal(12.75m, reader.ReadAsObject());
                Assert.Equal(9000000000L, reader.ReadAsObject());
                Assert.Equal((byte)9, reader.ReadAsObject());
                Assert.Equal("text", reader.ReadAsObject());
                Assert.Equal(true, reader.ReadAsObject());
                Assert.Equal(when, reader.ReadAsObject());
                Assert.Equal(when, reader.ReadAsObject() as DateTime?);
                Assert.Equal(id, reader.ReadAsObject());
                Assert.Equal((int)DayOfWeek.Friday, reader.ReadAsObject());
                // xUnit compares the arrays element by element, including the null and the nested
                // byte array.
                Assert.Equal(new object[] { 1, "two", null, new byte[] { 3 } }, (object[])reader.ReadAsObject());

                var plain = (DataTable)reader.ReadAsObject();
                AssertSample(plain);
                Assert.Equal("Company", plain.TableName);
                // Passing a name and a key column renames the table and sets its primary key,
                // where the plain read keeps the name Company.
                var named = reader.ReadAsDataTable("Results", "Company_Id");
                AssertSample(named);
                Assert.Equal("Results", named.TableName);
                Assert.Equal("Company_Id", named.PrimaryKey[0].ColumnName);
                // One name/key pair yields one table, and the null key leaves it without a primary
                // key.
                var many = reader.ReadAsDataTables(new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Primary", null) });
                Assert.Single(many);
                Assert.Equal("Primary", many[0].TableName);
                Assert.Empty(many[0].PrimaryKey);
                Assert.Equal(when, reader.ReadDate());

                var error = reader.ReadAsException(reader.ReadInt());
                Assert.IsType<ArgumentException>(error);
                Assert.Equal("bad argument", error.Message);
                Assert.Null(reader.ReadAsException(reader.ReadInt()));
            }
        }

        private static void AssertSample(DataTable table)
        {
            // Column types, including byte[] and DateTime, must survive the trip, not just the
            // cell values.
            Assert.Equal(new[] { typeof(byte[]), typeof(string), typeof(int), typeof(DateTime) },
                new[] { table.Columns[0].DataType, table.Columns[1].DataType, table.Columns[2].DataType, table.Columns[3].DataType });
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, table.Rows[0][0]);
            Assert.Equal("Acme", table.Rows[0]["Name"]);
            Assert.Equal(12, table.Rows[0]["Employees"]);
            Assert.Equal(new DateTime(1999, 3, 4), table.Rows[0]["Founded"]);
            Assert.Equal(DBNull.Value, table.Rows[1]["Name"]);
            Assert.Equal(DBNull.Value, table.Rows[1]["Founded"]);
        }

        [Fact]
        public void CArchiveStringsReadBackInWideAndNarrowForm()
        {
            // 300 x's plus two non-ASCII characters make 302, so lengths past 255 are covered.
            string longText = new string('x', 300) + "é\u4e2d";
            using (var ms = new MemoryStream())
            {
                var writer = new CArchiveWriter(ms);
                writer.Write(5);
                // The writer's default form is read with ReadString(false), and Write with false
                // is read with ReadString(true).
                writer.Write("wide é \u4e2d");
                writer.Write("narrow é", false);
                ((BinaryWriter)writer).Write(longText);
                writer.Write(longText, false);
                // A null string reads back as the empty string.
                writer.Write((string)null);
                // The double after all the strings confirms that each string read consumed exactly
                // its own bytes.
                writer.Write(2.5);

                var reader = new CArchiveReader(new MemoryStream(ms.ToArray()));
                Assert.Equal(5, reader.ReadInt32());
                Assert.Equal("wide é \u4e2d", reader.ReadString(false));
                Assert.Equal("narrow é", reader.ReadString(true));
                Assert.Equal(longText, ((BinaryReader)reader).ReadString());
                Assert.Equal(longText, reader.ReadString());
                Assert.Equal("", reader.ReadString());
                Assert.Equal(2.5, reader.ReadDouble());
            }
        }
    }
}
