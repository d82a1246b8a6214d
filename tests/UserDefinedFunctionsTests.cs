/*
 * Exercises the UserDefinedFunctions SQL CLR methods directly through xUnit, passing SqlTypes
 * values as SQL Server would. The function tests pin down byte round trips, regex matching and
 * masking, either by a type code or by a position string. The edge-case tests pin down null
 * inputs, string branches, the record-number bit layout and positions that fall outside the
 * string. No test keeps state; the random mask is checked by repeating the call.
 */
using System;
using System.Data.SqlTypes;
using Xunit;

public class UserDefinedFunctionsTests
{
    #region Functions

    [Fact]
    public void Utf8RoundTrip()
    {
        SqlBytes bytes = UserDefinedFunctions.clr_UnicodetoUTF8("Grüße");
        // In UTF-8, ü is C3 BC and ß is C3 9F, so the five characters of "Grüße" become seven
        // bytes.
        Assert.Equal(new byte[] { 0x47, 0x72, 0xC3, 0xBC, 0xC3, 0x9F, 0x65 }, bytes.Value);
        Assert.Equal("Grüße", UserDefinedFunctions.clr_UTF8toUnicode(bytes.Value).Value);
    }

    [Fact]
    public void DoubleBytesRoundTrip()
    {
        SqlBytes fromDecimal = UserDefinedFunctions.clr_DecimalToDouble(new SqlDecimal(12.5m));
        // The expected bytes come from BitConverter, so the test follows the machine's byte order
        // rather than fixed literals.
        Assert.Equal(BitConverter.GetBytes(12.5d), fromDecimal.Value);
        Assert.Equal(12.5m, UserDefinedFunctions.clr_DoubleToDecimal(fromDecimal).Value);

        SqlBytes fromFloat = UserDefinedFunctions.clr_FloatToDouble(new SqlDouble(-0.25));
        Assert.Equal(BitConverter.GetBytes(-0.25d), fromFloat.Value);
        Assert.Equal(-0.25, UserDefinedFunctions.clr_DoubleToFloat(fromFloat).Value);

        // A null input is not kept as null through the round trip: it comes back as zero.
        SqlBytes nullFloat = UserDefinedFunctions.clr_FloatToDouble(SqlDouble.Null);
        Assert.Equal(0d, UserDefinedFunctions.clr_DoubleToFloat(nullFloat).Value);
        SqlBytes nullDecimal = UserDefinedFunctions.clr_DecimalToDouble(SqlDecimal.Null);
        Assert.Equal(0m, UserDefinedFunctions.clr_DoubleToDecimal(nullDecimal).Value);
    }

    [Fact]
    public void RecordNumber()
    {
        // Bytes 1 to 3 of the id, read in order, are expected in the low 24 bits as 0x010203.
        SqlGuid id = new SqlGuid(new byte[] { 0xFF, 1, 2, 3, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
        SqlInt64 recNo = UserDefinedFunctions.clr_CalculateRecNo(id, new SqlDateTime(1, 3000));
        // SqlDateTime time ticks are 1/300 s, so 3000 ticks is 10 seconds. Day 1 shifts to bit 41
        // and the seconds to bit 24.
        Assert.Equal((1L << 41) | (10L << 24) | 0x010203, recNo.Value);
    }

    [Fact]
    public void RegExMatch()
    {
        // The unanchored pattern matches "42" inside the text, while the anchored one fails on
        // "order ".
        Assert.True(UserDefinedFunctions.clr_RegExMatch("order 42", @"\d+").Value);
        Assert.False(UserDefinedFunctions.clr_RegExMatch("order 42", @"^\d+$").Value);
    }

    [Fact]
    public void MaskByType()
    {
        // Code 1 zeroes a float, turns false into true, sets a date to 1900-01-01 and blanks a
        // string to spaces of the same length.
        Assert.Equal(0d, UserDefinedFunctions.clr_MaskFloatT(3.5, 1).Value);
        Assert.True(UserDefinedFunctions.clr_MaskBooleanT(false, 1).Value);
        Assert.False(UserDefinedFunctions.clr_MaskBooleanT(true, 2).Value);
        Assert.Equal(new DateTime(1900, 1, 1), UserDefinedFunctions.clr_MaskDateT(new DateTime(2020, 5, 6), 1).Value);
        Assert.Equal("      ", UserDefinedFunctions.clr_MaskStringT("abcdef", 1).Value);
        // Codes 3 and 4 keep the first one or two characters and star the rest, so the length
        // stays the same.
        Assert.Equal("a****", UserDefinedFunctions.clr_MaskStringT("abcde", 3).Value);
        Assert.Equal("ab***", UserDefinedFunctions.clr_MaskStringT("abcde", 4).Value);
    }

    [Fact]
    public void MaskByParameterPosition()
    {
        // Position 2 in "0102" gives the same results as type code 1. Position 4 gives the email
        // mask of code 2.
        Assert.Equal(0d, UserDefinedFunctions.clr_MaskFloatP(3.5, "0102", 2).Value);
        Assert.True(UserDefinedFunctions.clr_MaskBooleanP(false, "0102", 2).Value);
        Assert.Equal(new DateTime(1900, 1, 1), UserDefinedFunctions.clr_MaskDateP(new DateTime(2020, 5, 6), "0102", 2).Value);
        Assert.Equal("jo**@e******.c**", UserDefinedFunctions.clr_MaskStringP("john@example.com", "0102", 4).Value);
    }

    #endregion

    #region Edge cases

    [Fact]
    public void NullInputs()
    {
        // Null references give empty or zero values rather than SQL NULL, unlike the regex and
        // mask functions below.
        Assert.Equal("", UserDefinedFunctions.clr_UTF8toUnicode(null).Value);
        Assert.Empty(UserDefinedFunctions.clr_UnicodetoUTF8(null).Value);
        Assert.Equal(0m, UserDefinedFunctions.clr_DoubleToDecimal(null).Value);
        Assert.Equal(0d, UserDefinedFunctions.clr_DoubleToFloat(null).Value);
        Assert.Equal(0m, UserDefinedFunctions.clr_DoubleToDecimal(SqlBytes.Null).Value);
        Assert.Equal(0d, UserDefinedFunctions.clr_DoubleToFloat(SqlBytes.Null).Value);
        // A null id gives 0 even when the date is not zero.
        Assert.Equal(0L, UserDefinedFunctions.clr_CalculateRecNo(SqlGuid.Null, new SqlDateTime(1, 0)).Value);
        Assert.True(UserDefinedFunctions.clr_RegExMatch(SqlString.Null, "a").IsNull);
        Assert.True(UserDefinedFunctions.clr_RegExMatch("a", SqlString.Null).IsNull);
        Assert.True(UserDefinedFunctions.clr_MaskFloatT(SqlDouble.Null, 1).IsNull);
        Assert.True(UserDefinedFunctions.clr_MaskBooleanT(SqlBoolean.Null, 1).IsNull);
        Assert.True(UserDefinedFunctions.clr_MaskDateT(SqlDateTime.Null, 1).IsNull);
        Assert.True(UserDefinedFunctions.clr_MaskStringT(SqlString.Null, 1).IsNull);
    }

    [Fact]
    public void MaskStringBranches()
    {
        // Each domain label keeps its first character and the local part keeps two. Text that is
        // not an address becomes five stars whatever its length.
        Assert.Equal("jo**@e******.c*.u*", UserDefinedFunctions.clr_MaskStringT("john@example.co.uk", 2).Value);
        Assert.Equal("*****", UserDefinedFunctions.clr_MaskStringT("not an address", 2).Value);
        // Strings too short for codes 3 and 4 become all stars. An unknown code like 9 leaves the
        // value as it is.
        Assert.Equal("**", UserDefinedFunctions.clr_MaskStringT("ab", 3).Value);
        Assert.Equal("***", UserDefinedFunctions.clr_MaskStringT("abc", 4).Value);
        Assert.Equal("abc", UserDefinedFunctions.clr_MaskStringT("abc", 9).Value);
    }

    [Fact]
    public void RecordNumberLayout()
    {
        // The last second of a day, 86399, fits the 17-bit field; the id's bytes 0 and 4 to 15 play no part.
        SqlGuid id = new SqlGuid(new byte[] { 9, 0xAB, 0xCD, 0xEF, 9, 9, 9, 9, 9, 9, 9, 9, 9, 9, 9, 9 });
        // 300 × 86399 ticks is 86399 seconds, and day 40000 lands at bit 41.
        SqlInt64 recNo = UserDefinedFunctions.clr_CalculateRecNo(id, new SqlDateTime(40000, 300 * 86399));
        Assert.Equal((40000L << 41) | (86399L << 24) | 0xABCDEF, recNo.Value);
    }

    [Fact]
    public void PositionOutOfRangeLeavesValue()
    {
        Assert.Equal(3.5, UserDefinedFunctions.clr_MaskFloatP(3.5, "11", 0).Value);
        Assert.Equal("abc", UserDefinedFunctions.clr_MaskStringP("abc", "11", 3).Value);
        // A null position or a null position string leaves the value unmasked.
        Assert.False(UserDefinedFunctions.clr_MaskBooleanP(false, "11", SqlInt16.Null).Value);
        Assert.Equal("abc", UserDefinedFunctions.clr_MaskStringP("abc", SqlString.Null, 1).Value);
    }

    [Fact]
    public void RandomMaskStaysInRange()
    {
        // Code 2 is random, so 50 draws check that each result is a whole number from 1 to 7.
        for (int i = 0; i < 50; i++)
        {
            double f = UserDefinedFunctions.clr_MaskFloatT(100, 2).Value;
            Assert.InRange(f, 1, 7);
            Assert.Equal(Math.Floor(f), f);
        }
    }

    #endregion
}
