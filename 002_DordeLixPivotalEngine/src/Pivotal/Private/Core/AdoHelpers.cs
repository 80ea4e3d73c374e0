using System;

namespace Pivotal.Private.Core
{
    /// <summary>
    /// Maps ADO field type codes (DataTypeEnum) to managed types.
    /// </summary>
    internal static class AdoHelpers
    {
        internal static Type AdoTypeToManagedType(int adoType)
        {
            switch (adoType)
            {
                case 2: return typeof(short);                          // adSmallInt
                case 3: return typeof(int);                            // adInteger
                case 4: return typeof(float);                          // adSingle
                case 5: return typeof(double);                         // adDouble
                case 6: case 14: case 131: return typeof(decimal);     // adCurrency, adDecimal, adNumeric
                case 7: case 133: case 134: case 135: return typeof(DateTime); // adDate, adDBDate, adDBTime, adDBTimeStamp
                case 11: return typeof(bool);                          // adBoolean
                case 16: return typeof(sbyte);                         // adTinyInt
                case 17: return typeof(byte);                          // adUnsignedTinyInt
                case 20: return typeof(long);                          // adBigInt
                case 72: return typeof(Guid);                          // adGUID
                case 128: case 204: case 205: return typeof(byte[]);   // adBinary, adVarBinary, adLongVarBinary
                case 8: case 129: case 130: case 200: case 201: case 202: case 203: return typeof(string);
                default: return typeof(object);
            }
        }
    }
}
