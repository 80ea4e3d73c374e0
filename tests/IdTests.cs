/*
 * Checks that Id round-trips through its text forms and byte array, acts as one dictionary key for
 * equal values, and that its factories return null for missing input and recognise temporary ids.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    public class IdTests
    {
        private static readonly byte[] Bytes = { 0x80, 0, 0, 0, 0x12, 0x34, 0x56, 0x78 };

        [Fact]
        public void TextFormsReadBack()
        {
            Id id = Id.Create(Bytes);
            // The default form is HEX: followed by 16 hex digits for the eight bytes; the H and X
            // formats also parse back to an equal id.
            Assert.Equal("HEX:8000000012345678", id.ToString());
            Assert.True(Id.IsIdHexString(id.ToString()));
            Assert.Equal(id, Id.Create(id.ToString("H")));
            Assert.Equal(id, Id.Create(id.ToString()));
            Assert.Equal(id, Id.Create(id.ToString("X")));
            Assert.False(Id.IsIdHexString("Contacts"));
            Assert.True(id.IsSystemId);
            Assert.Equal(Bytes, id.ToByteArray());
        }

        [Fact]
        public void EqualIdsAreOneDictionaryKey()
        {
            var map = new Dictionary<Id, string> { [Id.Create(Bytes)] = "a" };
            // Built through the object overload from a copy of the bytes, so the lookup relies on
            // value equality and hashing rather than the same array.
            Id other = Id.Create((object)(byte[])Bytes.Clone());
            Assert.True(other == Id.Create(Bytes));
            Assert.False(other != Id.Create(Bytes));
            Assert.Equal("a", map[other]);
        }

        [Fact]
        public void ZeroIdAndNullGiveNull()
        {
            Assert.Null(Id.Create(new byte[Id.IdLength]));
            Assert.Null(Id.Create((object)DBNull.Value));
            Assert.Null(Id.Create((object)null));
            Assert.True(Id.IsIdTemporary(Id.CreateTemporaryIdByteArray()));
            Assert.False(Id.IsIdTemporary(Bytes));
        }
    }
}
