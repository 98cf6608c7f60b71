// Example: lists the status of the job packets in the folder given on the command line.
// Usage: dotnet run --project evreLor/example -- <in-process folder>
using evreLor;

var jobPackets = new ClsJobPacketProcessing { InProcessFolder = args[0] };
foreach (var packet in jobPackets.GetList())
{
    Console.WriteLine($"{packet.FolderName}: Sorted={packet.isSorted} VDF={packet.hasVDF} Proof={packet.createdProof} " +
        $"PostedProof={packet.postedProof} FullDeck={packet.createdFullDeck} JobTicket={packet.createdJobTicket} " +
        $"Printed={packet.printedJobTicket} SentDownstairs={packet.sentDownstairs} " +
        $"MailDates={packet.MailDate1:yyyy-MM-dd},{packet.MailDate2:yyyy-MM-dd}");
}
if (jobPackets.HasErrors) Console.WriteLine("Errors:\n" + jobPackets.GetErrors);
