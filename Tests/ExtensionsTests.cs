/*
 * Pins down one expected result for each rule of the string, date, hash, padding, CSV and DataRow
 * helpers in Extensions, and of the calendar helpers in DateFunctions.
 */
using System.Data;
using evreLor;

namespace Tests;

public class ExtensionsTests
{
    [Fact]
    public void StringAndDateHelpers()
    {
        // The leading tab and the trailing space go, the accented letter becomes a space between a
        // and b, and the run of spaces shrinks to one.
        Assert.Equal("a b c", "\ta\u00e9b   c ".StripUnprintables());
        // Blank text gives DBNull.Value, not null or an empty string.
        Assert.Equal(DBNull.Value, "  ".TrimAndNull());
        Assert.Equal("x", " x ".TrimAndNull());
        // Only the outer pair of quotes is removed; the inner quotes stay.
        Assert.Equal("say \"hi\"", "\"say \"hi\"\"".RemoveSurroundingQuotes());
        // A lone quote is not a pair, so it is kept.
        Assert.Equal("\"", "\"".RemoveSurroundingQuotes());
        // Word counts from zero, so index 1 gives big.
        Assert.Equal("big", "hello, big world".Word(1));
        // An index past the last word gives an empty string.
        Assert.Equal("", "hello".Word(3));
        // The length of 10 runs past the end, so everything from index 4 on is replaced: abcd then
        // XY.
        Assert.Equal("abcdXY", "abcdef".ReplaceAt(4, 10, "XY"));
        var day = new DateTime(2024, 2, 10, 15, 30, 0);
        Assert.Equal(new DateTime(2024, 2, 1), day.StartOfMonth());
        // 2024 is a leap year, so February ends on the 29th, and the time of day is dropped.
        Assert.Equal(new DateTime(2024, 2, 29), day.EndOfMonth());
        Assert.Equal((new DateTime(2024, 1, 1), new DateTime(2024, 12, 31)), (day.StartOfYear(), day.EndOfYear()));
        Assert.Equal(new DateTime(2024, 2, 10), day.DateOnly());
    }

    [Fact]
    public void ToProper_CapitalisesWordsWithItsExceptions()
    {
        // LLC stays upper case, and the letter after the apostrophe is capitalised.
        Assert.Equal("John O'Neil LLC", "JOHN O'NEIL LLC".ToProper());
        // of and the stay lower case after the first word, which is capitalised.
        Assert.Equal("The Bank of the West", "THE BANK OF THE WEST".ToProper());
        // The letter after Mc and after De is capitalised, while rd after digits stays lower case.
        Assert.Equal("McDonald & DeYoung, 123rd St.", "mcdonald & deyoung, 123RD ST.".ToProper());
        // A slash starts a new word, and CRV and BMW stay upper case.
        Assert.Equal("Ford CRV/BMW", "ford crv/bmw".ToProper());
    }

    [Fact]
    public void MD5Hash_MatchesToGuid()
    {
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", "abc".MD5Hash());
        // ToGuid in N format, 32 hex digits without hyphens, equals MD5Hash of the same text,
        // non-ASCII text included.
        Assert.Equal("ünïcode".MD5Hash(), "ünïcode".ToGuid().ToString("N"));
        Assert.Equal("abc".ToGuid(), "abc".ToGuid());
    }

    [Fact]
    public void PaddingAndCsvRules()
    {
        Assert.Equal("abc  ", "abc".rpad(5));
        // rpad cuts text that is longer than the width.
        Assert.Equal("abc", "abcdef".rpad(3));
        Assert.Equal("ab***", "ab".rpad(5, '*'));
        Assert.Equal("  abc", "abc".lpad(5));
        // lpad cuts from the left, keeping the last characters.
        Assert.Equal("345", "12345".lpad(3));
        Assert.Equal("007", "7".lpad(3, '0'));
        // Text with a comma is trimmed, its quotes are doubled and the whole is wrapped in quotes.
        Assert.Equal("\"a,\"\"b\"\"\"", " a,\"b\" ".CSVFormat());
        // Without a comma the text comes back as it is, quotes included.
        Assert.Equal("a \"b\"", "a \"b\"".CSVFormat());
    }

    [Fact]
    public void GetValue_GivesNullForMissingOrBlankValues()
    {
        var table = new DataTable();
        table.Columns.Add("Name");
        table.Columns.Add("Blank");
        DataRow row = table.Rows.Add("Ann", " ");
        Assert.Equal("Ann", row.GetValue("Name"));
        // A value of only spaces counts as missing.
        Assert.Null(row.GetValue("Blank"));
        // An unknown column gives null rather than throwing.
        Assert.Null(row.GetValue("Missing"));
    }
}

public class DateFunctionsTests
{
    [Fact]
    public void WeekMonthQuarterAndYearBounds()
    {
        var sunday = new DateTime(2024, 8, 18, 9, 0, 0);
        // 18 August 2024 is a Sunday, which ends a week that starts on Monday the 12th; the time
        // of day is kept.
        Assert.Equal(new DateTime(2024, 8, 12, 9, 0, 0), DateFunctions.FirstDayofWeekMON(sunday));
        Assert.Equal(new DateTime(2024, 8, 1), DateFunctions.FirstDayOfMonth(sunday));
        Assert.Equal(new DateTime(2024, 8, 31), DateFunctions.LastDayOfMonth(sunday));
        Assert.Equal(new DateTime(2024, 7, 1), DateFunctions.FirstDayOfQtr(sunday));
        Assert.Equal(new DateTime(2024, 9, 30), DateFunctions.LastDayOfQtr(sunday));
        // Quarters start in January, April, July and October, so 31 December falls in the quarter
        // from 1 October.
        Assert.Equal(new DateTime(2024, 10, 1), DateFunctions.FirstDayOfQtr(new DateTime(2024, 12, 31)));
        Assert.Equal(new DateTime(2024, 3, 31), DateFunctions.LastDayOfQtr(new DateTime(2024, 1, 1)));
        Assert.Equal((new DateTime(2024, 1, 1), new DateTime(2024, 12, 31)), (DateFunctions.FirstDayOfYear(sunday), DateFunctions.LastDayOfYear(sunday)));
    }

    [Fact]
    public void DateSerial_RollsOverAndMapsShortYears()
    {
        // Day 0 rolls back to the last day of the month before: March 0 of 2024 is 29 February.
        Assert.Equal(new DateTime(2024, 2, 29), DateFunctions.DateSerial(2024, 3, 0));
        // Month 14 rolls over into February of the next year.
        Assert.Equal(new DateTime(2025, 2, 1), DateFunctions.DateSerial(2024, 14, 1));
        Assert.Equal(new DateTime(2023, 12, 31), DateFunctions.DateSerial(2024, 1, 0));
        // A two-digit year is added to 1930: 24 gives 1954 and 99 gives 2029.
        Assert.Equal(new DateTime(1954, 1, 1), DateFunctions.DateSerial(24, 1, 1));
        Assert.Equal(new DateTime(2029, 1, 1), DateFunctions.DateSerial(99, 1, 1));
        // A negative year counts back from the current year.
        Assert.Equal(new DateTime(DateTime.Now.Year - 1, 1, 1), DateFunctions.DateSerial(-1, 1, 1));
    }
}
