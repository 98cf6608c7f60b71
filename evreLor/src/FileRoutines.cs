using System.Text.RegularExpressions;

namespace evreLor;

/// <summary>
/// Static helpers for rewriting file paths, picking free file names, testing locks and hashing
/// files.
/// </summary>
public class FileRoutines
{
    static char[]? InvalidPathChars;
    static char[]? InvalidFilenameChars;
    static bool InvalidPathSetup = false;

    //useful for resulting in valid path and or filename, removing invalid characters
    public static string GetSafeFullPath(string thePath)
    {
        //necessary because the thePath might end up being only a filename if it starts with invalid chars
        var dirPath = Path.GetDirectoryName(thePath) ?? "";
        var fileName = Path.GetFileName(thePath);

        // The invalid character sets are built once per process and then reused by every call.
        if (!InvalidPathSetup)
        {
            if (InvalidPathChars == null || InvalidPathChars.Length < 1)
            {
                InvalidPathChars = Path.GetInvalidPathChars();
                // '?' is added to the platform's invalid path characters so it is also stripped
                // from the folder part.
                InvalidPathChars = InvalidPathChars.Concat(new[] { '?' }).ToArray();
            }

            if (InvalidFilenameChars == null || InvalidFilenameChars.Length < 1)
            {
                InvalidFilenameChars = Path.GetInvalidFileNameChars();
            }

            InvalidPathSetup = true;
        }

        // Splitting on the invalid characters and concatenating the pieces drops them, so "a<b"
        // becomes "ab".
        var safeDirPath = string.Concat(dirPath.Split(InvalidPathChars));
        var safeFilename = string.Concat(fileName.Split(InvalidFilenameChars));
        return Path.Combine(safeDirPath, safeFilename);
    }

    public static string ChangeFilenameOnly(string FullPath, string NewValue)
    {
        var res = $"{NewValue.Trim()}{Path.GetExtension(FullPath)}";
        res = Path.Combine(Path.GetDirectoryName(FullPath)!, res);

        return res;
    }

    public static string ChangeFilenameAndExtension(string FullPath, string NewValue)
    {
        return Path.Combine(Path.GetDirectoryName(FullPath)!, NewValue);
    }

    public static string ChangeDirectory(string FullPath, string NewValue)
    {
        return Path.Combine(NewValue, Path.GetFileName(FullPath));
    }

    public static string ChangeExtension(string FullPath, string NewValue)
    {
        // Accepts "png" or ".png"; both give "name.png".
        if (!NewValue.StartsWith("."))
        {
            NewValue = "." + NewValue;
        }
        var res = $"{Path.GetFileNameWithoutExtension(FullPath)}{NewValue}";
        res = Path.Combine(Path.GetDirectoryName(FullPath)!, res);

        return res;
    }

    /// <summary>Checks whether a file can be opened ReadWrite exclusively.</summary>
    /// <param name="fName">The filename to check.</param>
    /// <returns>If the file can be opened.</returns>
    public static bool CanOpenExclusively(string fName)
    {
        var res = false;

        // Any failure to open, whether missing, locked or denied, yields false rather than an
        // exception.
        try
        {
            using FileStream fileStream =
                new(fName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            fileStream.Close();
            res = true;
        }
        catch { }
        finally
        {
            GC.Collect();
        }

        return res;
    }

    /// <summary>Renames a file path by adding a (X) at the end of the filename. So a file called MYFILE.png would become
    /// MYFILE (1).png or MYFILE (234).png when the file already exists. A local counter is
    /// increased until the filename is unique.</summary>
    /// <param name="dest">The destination file.</param>
    /// <returns>Original, if file doesn't exist, or modified to (X) in the filename like MYFILE (27).png, if it already
    /// exists.</returns>
    public static string RenameIfExists(string dest)
    {
        ushort renumber = 0;
        // Each pass strips a trailing " (n)" before appending the next number, so names never
        // stack up as "file (1) (2)".
        while (File.Exists(dest))
        {
            var destname = Path.GetFileNameWithoutExtension(dest);
            // ushort wraps to 0 after 65535 tries, so the loop only ends once a free name is
            // found.
            renumber++;
            destname = Regex.Replace(
                destname,
                @" ?\([0-9]{1,}\)$",
                ""
            ); //example file (1) -> file, or file (15) -> file
            // An existing "report (3).png" first tries "report (1).png", since the counter always
            // starts at 1.
            dest = ChangeFilenameOnly(dest, string.Format("{0} ({1})", destname, renumber));
        }

        return dest;
    }

    static string PrintByteArray(byte[] array)
    {
        var res = "";
        for (var i = 0; i < array.Length; i++)
        {
            // Each byte becomes two hex digits, so a 16-byte MD5 gives a 32-character string,
            // returned in lowercase.
            res += array[i].ToString("X2");
        }

        return res.ToLower();
    }

    public static string GetMD5ofFile(string Filename)
    {
        string res;
        using (FileStream fs = File.OpenRead(Filename))
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            fs.Position = 0;
            res = PrintByteArray(md5.ComputeHash(fs));
        }

        return res;
    }
}
