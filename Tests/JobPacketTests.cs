/*
 * Builds job packet folders under a temporary in-process folder and checks what
 * ClsJobPacketProcessing.GetList reads from them: step flags from Summary.json, the VDF flag from
 * a tab file and the first two distinct mail dates. Archive and old-copy folders, and folders
 * without Summary.json, are not listed. A packet that fails to read adds an error, and the scan
 * goes on.
 */
using evreLor;

namespace Tests;

public class JobPacketTests
{
    private readonly string inProcess = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Creates one packet folder, writes Summary.json and a.tab only when their text is given, and
    /// returns the folder path.
    /// </summary>
    private string Packet(string name, string summaryJson, string tab = null)
    {
        string folder = Directory.CreateDirectory(Path.Combine(inProcess, name)).FullName;
        if (summaryJson != null) File.WriteAllText(Path.Combine(folder, "Summary.json"), summaryJson);
        if (tab != null) File.WriteAllText(Path.Combine(folder, "a.tab"), tab);
        return folder;
    }

    [Fact]
    public void GetList_GivesOneStatusRowPerJobPacketFolder()
    {
        // A step named in Running reads Running even when Flags also lists it, as FullDeck does
        // here.
        Packet("Job100", "[{\"ProcessJobPacket Flags\":\"Sorted,ProofDeck,PostedProof,FullDeck\",\"ProcessJobPacket Running\":\"FullDeck JobTicket\"}]");
        // Spaces separate flags as commas do, and Unsorted must not count as Sorted.
        Packet("Job101", "[{\"ProcessJobPacket Flags\":\"Unsorted Printed SentDownstairs\"}]");
        // Neither of these names is listed, and neither is Job102, which has no Summary.json.
        Packet("Job100_Archive", "[{}]");
        Packet("Job100old2", "[{}]");
        Packet("Job102", null);

        var packets = new ClsJobPacketProcessing { InProcessFolder = inProcess }.GetList().OrderBy(p => p.FolderName).ToList();

        Assert.Equal(new[] { "Job100", "Job101" }, packets.Select(p => p.FolderName));
        var (job100, job101) = (packets[0], packets[1]);
        // A step named in neither Flags nor Running reads No.
        Assert.Equal(("Yes", "Yes", "Yes", "Running", "Running", "No", "No"), (job100.isSorted, job100.createdProof, job100.postedProof, job100.createdFullDeck, job100.createdJobTicket, job100.printedJobTicket, job100.sentDownstairs));
        Assert.Equal(("No", "No", "Yes", "Yes"), (job101.isSorted, job101.createdJobTicket, job101.printedJobTicket, job101.sentDownstairs));
    }

    [Fact]
    public void GetList_ReadsVdfFromTheTabFileAndTheFirstTwoMailDates()
    {
        // A non-zero BackVariableLayout in the data row means VDF. The repeated 20th counts once,
        // so the second date is the 27th and the fourth date is not used.
        Packet("WithVdf", "[{\"Mail Date\":\"2026-12-20\"},{\"Mail Date\":\"2026-12-20\"},{\"Mail Date\":\"2026-12-27\"},{\"Mail Date\":\"2027-01-03\"}]",
            "Name\tFrontVariableLayout\tBackVariableLayout\nA\t0\t3\n");
        Packet("NoVdf", "[{\"Mail Date\":\"2026-12-20\"}]", "Name\tFrontVariableLayout\tBackVariableLayout\nA\t0\t0\n");
        Packet("BadDate", "[{\"Mail Date\":\"2026-12-20\"},{\"Mail Date\":\"someday\"}]");

        var packets = new ClsJobPacketProcessing { InProcessFolder = inProcess }.GetList().ToDictionary(p => p.FolderName);

        Assert.Equal("Yes", packets["WithVdf"].hasVDF);
        Assert.Equal((new DateTime(2026, 12, 20), new DateTime(2026, 12, 27)), (packets["WithVdf"].MailDate1, packets["WithVdf"].MailDate2));
        Assert.Equal("No", packets["NoVdf"].hasVDF);
        // A missing second date falls back to 1 January 1980.
        Assert.Equal((new DateTime(2026, 12, 20), new DateTime(1980, 1, 1)), (packets["NoVdf"].MailDate1, packets["NoVdf"].MailDate2));
        // One date that won't parse leaves even the valid first date at the 1980 fallback.
        Assert.Equal(new DateTime(1980, 1, 1), packets["BadDate"].MailDate1);
    }

    [Fact]
    public void GetList_CollectsTheErrorsOfBadPacketsAndGoesOn()
    {
        // Invalid JSON, and a tab file with a header but no data row, are both errors; only Good
        // is listed.
        Packet("Broken", "{not json");
        Packet("NoDataRow", "[{}]", "Name\tFrontVariableLayout\tBackVariableLayout\n");
        Packet("Good", "[{}]");
        var scan = new ClsJobPacketProcessing { InProcessFolder = inProcess };

        Assert.Equal("Good", Assert.Single(scan.GetList()).FolderName);
        Assert.True(scan.HasErrors);
        // Each bad packet gives one line in GetErrors, so two here.
        Assert.Equal(2, scan.GetErrors.Split('\n').Length);
        scan.ClearErrors();
        Assert.False(scan.HasErrors);
    }
}
