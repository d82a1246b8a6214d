/*
 * Exposes static SQL Server CLR scalar functions that convert text between UTF-8 bytes and .NET
 * strings, pack floating-point values into 8-byte binary and back, build a 64-bit record number
 * from a GUID and a timestamp, and mask values for display. The masking functions come in pairs:
 * each P variant reads a one-digit mask code from a parameter string at a 1-based position and
 * hands it to the matching T variant, which switches on that code. In every T variant, code 0 and
 * any unlisted code return the input unchanged. No state is shared between calls.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Sql;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Text.RegularExpressions;

public class UserDefinedFunctions
{
    #region String Conversions

    [Microsoft.SqlServer.Server.SqlFunction]
    public static SqlString clr_UTF8toUnicode(byte[] utf8Bytes)
    {
        // A null array gives an empty string rather than SQL NULL.
        if (utf8Bytes != null)
        {
            byte[] buffer = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, utf8Bytes);
            return (SqlString)Encoding.Unicode.GetString(buffer);
        }
        else return (SqlString)string.Empty;
    }

    [Microsoft.SqlServer.Server.SqlFunction]
    public static SqlBytes clr_UnicodetoUTF8(string unicode)
    {
        // A null string gives zero-length binary rather than SQL NULL.
        if (unicode != null) return new SqlBytes(Encoding.UTF8.GetBytes(unicode));
        else return new SqlBytes(Encoding.UTF8.GetBytes(""));
    }

    #endregion

    #region Datatype Conversions

    [Microsoft.SqlServer.Server.SqlFunction]
    public static SqlBytes clr_DecimalToDouble(SqlDecimal Value)
    {
        // The result is the eight bytes of a double in the machine's byte order. Decimals with
        // more precision than a double are rounded, and a NULL input packs 0.0.
        if (!Value.IsNull) return new SqlBytes(BitConverter.GetBytes(Value.ToDouble()));
        else return new SqlBytes(BitConverter.GetBytes(0d));
    }

    [Microsoft.SqlServer.Server.SqlFunction]
    [return: SqlFacet(IsFixedLength = false)]
    public static SqlDecimal clr_DoubleToDecimal(SqlBytes Value)
    {
        if (Value != null && !Value.IsNull)
        {
            // Only the first eight bytes of the buffer are read, in the machine's byte order, so
            // the input must hold at least eight bytes.
            SqlDouble dbl = (SqlDouble)BitConverter.ToDouble(Value.Buffer, 0);
            return dbl.ToSqlDecimal();
        }
        else
        {
            SqlDouble dbl = (SqlDouble)0.0;
            return dbl.ToSqlDecimal();
        }
    }

    [Microsoft.SqlServer.Server.SqlFunction]
    public static SqlBytes clr_FloatToDouble(SqlDouble Value)
    {
        if (!Value.IsNull) return new SqlBytes(BitConverter.GetBytes(Value.Value));
        else return new SqlBytes(BitConverter.GetBytes(0d));
    }

    [Microsoft.SqlServer.Server.SqlFunction]
    public static SqlDouble clr_DoubleToFloat(SqlBytes Value)
    {
        // NULL or missing input gives 0.0 rather than SQL NULL.
        if (Value != null && !Value.IsNull) return (SqlDouble)BitConverter.ToDouble(Value.Buffer, 0);
        else return (SqlDouble)0.0;
    }
    #endregion

    #region ORM

    [Microsoft.SqlServer.Server.SqlFunction]
    public static SqlInt64 clr_CalculateRecNo(SqlGuid RecID, SqlDateTime CreateDate)
    {
        if (!RecID.IsNull)
        {
            // A NULL create date falls back to the server's local current time, so repeated calls
            // can give different numbers.
            SqlDateTime DtToUse = CreateDate; if (DtToUse.IsNull) DtToUse = DateTime.Now;

            // TimeTicks counts 1/300 second since midnight, so this gives seconds from 0 to 86399,
            // which fits the 17-bit field below.
            int TimeInSeconds = DtToUse.TimeTicks / 300;
            int DayInTicks = DtToUse.DayTicks;
            byte[] RecIDBytes = RecID.ToByteArray();
            // Takes GUID bytes 1, 2 and 3 as a 24-bit value, byte 1 highest.
            int GuidPart = (RecIDBytes[1] << 16) | (RecIDBytes[2] << 8) | (RecIDBytes[3]);
            Int64 bRet = (uint)DayInTicks;

            bRet = (bRet << 17) | ((Int64)TimeInSeconds & 131071);
            // The layout, from high bits to low, is day count, 17 bits of seconds, then 24 GUID
            // bits. For example, day 1, second 0 and GUID bits 0x000001 give (1 << 41) | 1 =
            // 2199023255553, so numbers sort by day, then second.
            bRet = (bRet << 24) | ((Int64)GuidPart & 16777215);

            return (SqlInt64)bRet;
        }
        else
            return (SqlInt64)0;
    }
    #endregion

    #region Masking

    [Microsoft.SqlServer.Server.SqlFunction]
    public static SqlBoolean clr_RegExMatch(SqlString inputString, SqlString patternString)
    {
        // A NULL input or pattern gives SQL NULL, not false.
        if (inputString.IsNull || patternString.IsNull) return SqlBoolean.Null;

        // The pattern may match anywhere in the input unless it is anchored with ^ and $.
        Match m = Regex.Match(inputString.Value, patternString.Value);
        if (m.Success) return SqlBoolean.True;
        else return SqlBoolean.False;
    }

    // helper to parse string and return type
    private static SqlInt16 clr_FindType(SqlString paramString, SqlInt16 position)
    {
        if (!paramString.IsNull 
            && !position.IsNull 
            && position.Value >= 1 
            && position.Value <= paramString.Value.Length)
        {
            // For example, "0312" at position 2 gives 3. The character must be a digit, or
            // short.Parse throws. A null string or an out-of-range position gives code 0, which
            // leaves values unmasked.
            return new SqlInt16(short.Parse(paramString.Value.Substring(position.Value - 1, 1)));
        }
        return (SqlInt16)0;
    }

    [Microsoft.SqlServer.Server.SqlFunction]
    public static SqlDouble clr_MaskFloatP(SqlDouble inputFloat, SqlString paramString, SqlInt16 position)
    {
        return clr_MaskFloatT(inputFloat, clr_FindType(paramString, position));
    }

    [Microsoft.SqlServer.Server.SqlFunction]
    public static SqlBoolean clr_MaskBooleanP(SqlBoolean inputBool, SqlString paramString, SqlInt16 position)
    {
        return clr_MaskBooleanT(inputBool, clr_FindType(paramString, position));
    }

    [Microsoft.SqlServer.Server.SqlFunction]
    public static SqlDateTime clr_MaskDateP(SqlDateTime inputDate, SqlString paramString, SqlInt16 position)
    {
        return clr_MaskDateT(inputDate, clr_FindType(paramString, position));
    }

    [Microsoft.SqlServer.Server.SqlFunction]
    public static SqlString clr_MaskStringP(SqlString inputString, SqlString paramString, SqlInt16 position)
    {
        return clr_MaskStringT(inputString, clr_FindType(paramString, position));
    }

    [Microsoft.SqlServer.Server.SqlFunction]
    public static SqlDouble clr_MaskFloatT(SqlDouble inputFloat, SqlInt16 maskType)
    {
        if (inputFloat.IsNull) return SqlDouble.Null;

        double f = inputFloat.Value;
        double retVal = 0;

        // maskType must not be SQL NULL, because reading Value on a null SqlInt16 throws.
        switch (maskType.Value)
        {
            case 0: retVal = f; break;
            case 1: retVal = 0d; break;
            case 2:
                Random r = new Random();
                // Gives a whole number from 1 to 7 that has no relation to the input.
                retVal = r.Next(1, 8);
                break;
            default: retVal = f; break;
        }
        return new SqlDouble(retVal);
    }

    [Microsoft.SqlServer.Server.SqlFunction]
    public static SqlBoolean clr_MaskBooleanT(SqlBoolean inputBool, SqlInt16 maskType)
    {
        if (inputBool.IsNull) return SqlBoolean.Null;

        bool b = inputBool.Value;
        bool retVal = false;

        switch (maskType.Value)
        {
            case 0: retVal = b; break;
            case 1: retVal = true; break;
            case 2: retVal = false; break;
            case 3:
                Random r = new Random();
                // True and false are equally likely.
                retVal = r.Next(0, 2) == 0;
                break;
            default: retVal = b; break;
        }
        return new SqlBoolean(retVal);
    }

    [Microsoft.SqlServer.Server.SqlFunction]
    public static SqlDateTime clr_MaskDateT(SqlDateTime inputDate, SqlInt16 maskType)
    {
        if (inputDate.IsNull) return SqlDateTime.Null;

        DateTime d = inputDate.Value;
        DateTime retVal = new DateTime(1900, 1, 1);

        switch (maskType.Value)
        {
            case 0: retVal = d; break;
            // Every date is replaced with 1 January 1900.
            case 1: retVal = new DateTime(1900, 1, 1); break;
            default: retVal = d; break;
        }
        return new SqlDateTime(retVal);
    }

    // string masking techniques
    [Microsoft.SqlServer.Server.SqlFunction]
    public static SqlString clr_MaskStringT(SqlString inputString, SqlInt16 maskType)
    {
        if (inputString.IsNull) return SqlString.Null;

        string s = inputString.Value;
        int len = s.Length;
        string retVal = "";

        switch (maskType.Value)
        {
            case 0:
                retVal = s;
                break;
            case 1:
                // Gives as many spaces as the input has characters; empty input stays empty.
                retVal = new string(' ', len);
                break;
            case 2:
                // The local part must be 2 to 63 characters long, so atIndex is at least 2 and the
                // two-character prefix below is always available.
                Match m = Regex.Match(s, @"^([a-zA-Z0-9._%+-]{2,63})@([a-zA-Z0-9.-]{2,63})\.([a-zA-Z]{2,3}(\.[a-zA-Z]{2,3})?)$");
                if (m.Success)
                {
                    int atIndex = s.IndexOf('@');
                    string name = s.Substring(0, 2) + new string('*', atIndex - 2);
                    string[] domainParts = s.Substring(atIndex + 1).Split('.');
                    for (int i = 0; i < domainParts.Length; i++)
                    {
                        if (domainParts[i].Length > 0) domainParts[i] = domainParts[i][0].ToString() + new string('*', domainParts[i].Length - 1);
                    }
                    retVal = name + "@" + string.Join(".", domainParts);
                }
                else
                {
                    // Any input that is not an email address gives five asterisks, whatever its
                    // length.
                    retVal = "*****";
                }
                break;
            case 3:
                if (len > 2)
                {
                    // For example, "abc" becomes "a**".
                    retVal = s[0] + new string('*', len - 1);
                }
                else
                {
                    // This applies to inputs of length 0, 1 or 2, so the output length does not
                    // reveal the input length.
                    retVal = "**"; // mask entire string if too short
                }
                break;
            case 4:
                if (len > 3)
                {
                    // For example, "abcd" becomes "ab**". Inputs of three characters or fewer give
                    // "***".
                    retVal = s[0] + s[1].ToString() + new string('*', len - 2);
                }
                else
                {
                    retVal = "***"; // mask entire string if too short
                }
                break;
            default:
                retVal = s;
                break;
        }

        return new SqlString(retVal);
    }
    #endregion
}
