/*
 * Static extension helpers for cleaning and casing text, padding and quoting strings for
 * fixed-width or CSV output, reading DataRow columns as nullable strings, snapping dates to month
 * and year boundaries, and hashing strings to hex or a Guid. The methods keep no state between
 * calls, and ToProper is the only one that delegates: it feeds each delimited word to ProcWord,
 * passing a word counter and an output builder by ref.
 */
using Newtonsoft.Json.Bson;
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace evreLor;

public static class Extensions
{
    /// <summary>
    /// Any character outside printable ASCII (space through tilde) becomes a space, then runs of
    /// spaces collapse to one and the ends are trimmed, so "a\t\tb" becomes "a b"; null or blank
    /// input yields an empty string.
    /// </summary>
    public static string StripUnprintables(this string str)
    { return string.IsNullOrWhiteSpace(str) ? string.Empty : (Regex.Replace(Regex.Replace(str, @"[^ -~]", " "), @"  +", " ")).Trim(); }    

    /// <summary>
    /// Blank input yields DBNull.Value instead of null; anything else is returned trimmed and boxed
    /// as object.
    /// </summary>
    public static object TrimAndNull(this string str)
    { return (string.IsNullOrWhiteSpace(str)) ? DBNull.Value : (object)str.Trim(); }

    /// <summary>
    /// Remove leading and trailing double quotes
    /// </summary>
    public static string RemoveSurroundingQuotes(this string str)
    {
        // Strips a single pair only; text with a line break between the quotes is left as is,
        // because "." in the pattern does not match newlines.
        if (str.Length >= 2 && Regex.IsMatch(str, "^\"(.*)\"$")) { str = str.Substring(1, str.Length - 2); }
        return str;
    }

    /// <summary>
    /// Each delimiter flushes the pending word and is then copied through unchanged, so spacing and
    /// punctuation survive; e.g. "JOHN MCDONALD-SMITH" becomes "John McDonald-Smith".
    /// </summary>
    public static string ToProper(this string str)
    {
        string delimChars = "\" -.,&/+()*_#";
        string thisWord = "";
        StringBuilder nString = new StringBuilder();
        int wCnt = 0;
        for (int i = 0; i < str.Length; i++)
        {
            if (delimChars.IndexOf(str.Substring(i, 1)) >= 0)
            {
                ProcWord(ref thisWord, ref wCnt, ref nString);
                nString.Append(str.Substring(i, 1));
            }
            else { thisWord += str.Substring(i, 1); }
        }
        // The last word has no delimiter after it, so it must be flushed here.
        if (!string.IsNullOrWhiteSpace(thisWord))
        {
            ProcWord(ref thisWord, ref wCnt, ref nString);
        }
        return nString.ToString();
    }

    private static void ProcWord(ref string thisWord, ref int wCnt, ref StringBuilder nString)
    {
        if (!string.IsNullOrWhiteSpace(thisWord))
        {
            wCnt++;
            // Every word is first forced to an initial capital and lowercase rest; the branches
            // below override this, and the first match wins.
            thisWord = thisWord.Substring(0, 1).ToUpper() + thisWord.Substring(1).ToLower();
            // Words in this list become all caps, so "Old" and "Us" print as "OLD" and "US" even
            // when used as ordinary words.
            if (Regex.IsMatch(thisWord, @"^(Llc|Jt|Jp|Pj|Po|Vfw|Ii|Iii|Iv|Vi|Vii|Viii|Ix|Xi|Xii|Xiii|" +
                "Xiv|Nw|Sw|Ne|Se|Gmc|Bmw|Gt|Lx|Svo|Svt|Gto|Mpv|Lhs|Sc1|Sc2|Sl2|Tt|Xjs|Xjr|Amc|Xj8|Xk8|" +
                "Pt|Us|Lof|Old|Atf|Cts|Cr-V|Esv|Dts|Sts|Srx|Rwd|Awd|Fwd|Pu|Dw|Fm|Ex|Sx|Sr|Cr|Sl500|Sl|" +
                "Slt|Crv|Tc|Vip|Mfi|Mjs|Ceo|Cfo|Cio|Cto|Dea)$"))
            { thisWord = thisWord.ToUpper(); }
            else if (wCnt > 1 && Regex.IsMatch(thisWord, @"^(du|the|and|or|of)$", RegexOptions.IgnoreCase))
            { thisWord = thisWord.ToLower(); }
            else if (thisWord.Length > 2 && Regex.IsMatch(thisWord, @"^(O'|Mc|Deyoung|Desalvo)"))
            { thisWord = thisWord.Substring(0, 2) + thisWord.Substring(2, 1).ToUpper() + thisWord.Substring(3); }
            else if (thisWord.Length > 2 && Regex.IsMatch(thisWord, @"^[0-9]{1,}(.*)(st|th|nd|rd)$"))
            { thisWord = thisWord.Substring(0, thisWord.Length - 2) + thisWord.Substring(thisWord.Length - 2).ToLower(); }
            nString.Append(thisWord);
        }
        // Runs even for a blank word, so the caller always starts the next word empty.
        thisWord = "";
    }

    /// <summary>
    /// Returns null both for a missing column and for a blank value, which includes DBNull since
    /// its ToString is empty.
    /// </summary>
    public static object GetValue(this System.Data.DataRow dr, string ColumnName)
    {
        if (dr.Table.Columns.Contains(ColumnName))
        {
            if (string.IsNullOrWhiteSpace(dr[ColumnName].ToString())) { return null; }
            return dr[ColumnName].ToString();
        } else { return null; }
    }

    public static DateTime StartOfMonth(this DateTime dt)
    {
        return new DateTime(dt.Year, dt.Month, 1);
    }

    /// <summary>
    /// First of the month plus one month minus one day, so month lengths and leap years come out
    /// right; the time of day is dropped.
    /// </summary>
    public static DateTime EndOfMonth(this DateTime dt)
    {
        DateTime newDt = new DateTime(dt.Year, dt.Month, 1);
        return (newDt.AddMonths(1).AddDays(-1));
    }

    public static DateTime StartOfYear(this DateTime dt)
    {
        return new DateTime(dt.Year, 1, 1);
    }

    public static DateTime EndOfYear(this DateTime dt)
    {
        return new DateTime(dt.Year, 12, 31);
    }

    /// <summary>
    /// Like dt.Date, but the result's Kind is always Unspecified.
    /// </summary>
    public static DateTime DateOnly(this DateTime dt)
    {
        return new DateTime(dt.Year, dt.Month, dt.Day);
    }

    /// <summary>
    /// Quotes only when a comma is present, doubling inner quotes: a,"b" becomes "a,""b"""; a value
    /// with quotes but no comma is returned unquoted.
    /// </summary>
    public static string CSVFormat(this string str)
    {
        string _new = str.Trim();
        string c = Convert.ToString('\"');
        if (_new.IndexOf(",") >= 0)
        { _new = c + _new.Replace(c, c + c) + c; }
        return _new;
    }

    /// <summary>
    /// WordNumber is a zero-based index into the \w+ matches; out of range or null input is caught
    /// and yields "".
    /// </summary>
    public static string Word(this string str, byte WordNumber)
    {
        Regex re = new Regex(@"\w+");
        string s = "";
        try { s = re.Matches(str)[WordNumber].ToString(); }
        catch { s = ""; }
        return s;
    }

    /// <summary>
    /// The result is always exactly MaxLength characters, truncating on the right when longer.
    /// </summary>
    public static string rpad(this string aString, ushort MaxLength)
    { return (aString.Length > MaxLength ? aString.Substring(0, MaxLength) : aString.PadRight(MaxLength)); }

    public static string rpad(this string aString, ushort MaxLength, char PadChar)
    { return (aString.Length > MaxLength ? aString.Substring(0, MaxLength) : aString.PadRight(MaxLength, PadChar)); }

    /// <summary>
    /// Keeps the rightmost characters when too long: "12345".lpad(3) gives "345".
    /// </summary>
    public static string lpad(this string aString, ushort MaxLength)
    { return (aString.Length > MaxLength ? aString.Substring(aString.Length - MaxLength, MaxLength) : aString.PadLeft(MaxLength)); }

    public static string lpad(this string aString, ushort MaxLength, char PadChar)
    { return (aString.Length > MaxLength ? aString.Substring(aString.Length - MaxLength, MaxLength) : aString.PadLeft(MaxLength, PadChar)); }

    public static string MD5Hash(this string str)
    {
        XSystem.Security.Cryptography.MD5CryptoServiceProvider md5Obj = new XSystem.Security.Cryptography.MD5CryptoServiceProvider();
        byte[] bytesToHash = System.Text.Encoding.Default.GetBytes(str);
        bytesToHash = md5Obj.ComputeHash(bytesToHash);
        StringBuilder strResult = new StringBuilder();
        for (int i = 0; i < bytesToHash.Length; i++)
        {
            strResult.Append(bytesToHash[i].ToString("x2"));
        }
        return strResult.ToString();
    }

    /// <summary>
    /// The 16 hash bytes become 32 hex digits, a form Guid.Parse accepts, so equal input always
    /// yields the same Guid.
    /// </summary>
    public static Guid ToGuid(this string strToHash)
    {
        Guid retGuid = Guid.Empty;
        using (System.Security.Cryptography.MD5 md5Hasher = System.Security.Cryptography.MD5.Create())
        {
            StringBuilder strResult = new StringBuilder();
            byte[] hashBytes = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(strToHash));
            for (int i = 0; i < hashBytes.Length; i++) { strResult.Append(hashBytes[i].ToString("X2")); }
            retGuid = Guid.Parse(strResult.ToString());
        }
        return retGuid;
    }

    /// <summary>
    /// Length is clamped to the characters left: "abcdef".ReplaceAt(4, 10, "XY") gives "abcdXY"; an
    /// index beyond the string still throws from Remove.
    /// </summary>
    public static string ReplaceAt(this string str, int index, int length, string replace) => str.Remove(index, Math.Min(length, str.Length - index)).Insert(index, replace);

}
