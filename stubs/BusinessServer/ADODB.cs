// Stand-in for the business server's ADO type library (Pivotal.Interop.ADODBLib): called members only; a later issue fills Recordset over a DataTable.
using System;
using System.Collections;

namespace Pivotal.Interop.ADODBLib
{
    public class Recordset
    {
        public PositionEnum AbsolutePosition { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool BOF { get => throw new NotSupportedException(); }
        public object Bookmark { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool EOF { get => throw new NotSupportedException(); }
        public Fields Fields { get => throw new NotSupportedException(); }
        public int RecordCount { get => throw new NotSupportedException(); }
        public int Status { get => throw new NotSupportedException(); }
        public void AddNew() => throw new NotSupportedException();
        public void AddNew(object fieldList, object values) => throw new NotSupportedException();
        public void Delete(AffectEnum affectRecords) => throw new NotSupportedException();
        public object GetRows(int rows, BookmarkEnum start, object fields) => throw new NotSupportedException();
        public void MoveFirst() => throw new NotSupportedException();
        public void MoveLast() => throw new NotSupportedException();
        public void MoveNext() => throw new NotSupportedException();
        public void MovePrevious() => throw new NotSupportedException();
        public void UpdateBatch(AffectEnum affectRecords) => throw new NotSupportedException();
    }

    public class Fields
    {
        public int Count { get => throw new NotSupportedException(); }
        public Field this[object index] { get => throw new NotSupportedException(); }
    }

    public class Field
    {
        public int DefinedSize { get => throw new NotSupportedException(); }
        public string Name { get => throw new NotSupportedException(); }
        public object OriginalValue { get => throw new NotSupportedException(); }
        public int Type { get => throw new NotSupportedException(); }
        public object Value { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    }

    public enum PositionEnum
    {
        adPosUnknown = -1,
        adPosBOF = -2,
        adPosEOF = -3
    }

    public enum BookmarkEnum
    {
        adBookmarkCurrent = 0
    }

    public enum AffectEnum
    {
        adAffectCurrent = 1
    }

    public enum RecordStatusEnum
    {
        adRecNew = 1,
        adRecUnmodified = 8
    }
}
