/*
 * Gathers the parts of an outgoing e-mail (addresses, headers, attachments, embedded images,
 * subject and bodies) in private collections. Send packs them into an MdlEmailsToService object,
 * serializes it to JSON and writes it over TCP to the mail service named by the MAILSERVERSOCKET
 * environment variable. The add methods keep their collections free of repeats. AttachFile first
 * rewrites mapped network drive letters to their network names, using a drive map that
 * GetNetworkTopology builds on first need. IsValidEmail is a standalone static check that the rest
 * of the class does not call.
 */
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;

using Newtonsoft.Json;

namespace evreLor;

public class Emails : IDisposable

    {
    /// <summary>
    /// Empties the four message collections; the drive map and scalar properties such as Subject
    /// keep their values.
    /// </summary>
    public void Dispose()
        {
        if (EmailAddresses != null && EmailAddresses.Count > 0) EmailAddresses.Clear();
        if (ListOfFilesToAttach != null && ListOfFilesToAttach.Count > 0) ListOfFilesToAttach.Clear();
        if (EmbeddedResources != null && EmbeddedResources.Count > 0) EmbeddedResources.Clear();
        if (dctMsgHeaders != null && dctMsgHeaders.Count > 0) dctMsgHeaders.Clear();
        }

    public class MdlEmailsToService
        {
        public enuSendMethod SendMethod { get; set; }
        public string Subject { get; set; } = string.Empty;
        public Dictionary<Guid, EmlAddress> EmailAddresses { get; set; } = new Dictionary<Guid, EmlAddress>();
        public HashSet<string> FilesToAttach { get; set; } = new HashSet<string>();
        public Dictionary<string, Guid> EmbeddedResources { get; set; } = new Dictionary<string, Guid>();
        public Dictionary<string, string> MessageHeaders { get; set; } = new Dictionary<string, string>();
        public enuPriorityLevel Priority { get; set; } = enuPriorityLevel.Normal;
        public string HtmlBody { get; set; } = string.Empty;
        public string TextBody { get; set; } = string.Empty;
        public bool HandleOptOuts { get; set; } = true;
        }

    private Dictionary<Guid, EmlAddress> EmailAddresses = new Dictionary<Guid, EmlAddress>();
    private HashSet<string> ListOfFilesToAttach = new HashSet<string>();
    /// <summary>
    /// Header names compare without regard to case, so re-adding a name in different casing
    /// replaces the earlier value instead of adding a second entry.
    /// </summary>
    private Dictionary<string, string> dctMsgHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, Guid> EmbeddedResources = new Dictionary<string, Guid>();
    /// <summary>
    /// Maps a drive root to its network name; it is filled by GetNetworkTopology and kept for the
    /// life of the instance.
    /// </summary>
    private Dictionary<string, string> dctDriveMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public enuSendMethod SendMethod { get; set; }

    public void AddHeader(string key, string value)
        {
        dctMsgHeaders[key] = value;
        }

    public void AddAddress(enuAddressType addressType, string emailAddress, string displayName = "")
        {
        // Every type other than From shares the To label, so one address added under two non-From
        // types is stored once, with the type and display name from the first call.
        string strEmlType = addressType.ToString() == "From" ? "From" : "To";
        if (string.IsNullOrWhiteSpace(emailAddress)) throw new Exception("Email Address is required!");
        //  this is used as the key to keep the add/dups out.  Thus we should allow the same email address twice if the type is different.
        Guid key = string.Format("{0}~{1}", strEmlType, emailAddress.ToLower().Trim()).ToGuid();
        //  Only allow each type of email address to be added once!!!! 
        if (!EmailAddresses.ContainsKey(key))
            {
            EmlAddress dcEmlAdd = new EmlAddress
                {
                AddressType = addressType,
                DisplayName = displayName,
                EmailAddress = emailAddress.ToLower()
                };
            // The stored address is lowercased but not trimmed, unlike the string the key is built
            // from.
            EmailAddresses[key] = dcEmlAdd;
            }
        }

    public void AttachFile(string FileToAttach)
        {
        string strFileFound = FileToAttach;

        if (!string.IsNullOrWhiteSpace(strFileFound))
            {
            //  Make SURE it's not a local file we're trying to attach!!!
            string strPathRoot = Path.GetPathRoot(strFileFound);
            if (strPathRoot == null) strPathRoot = string.Empty;

            // Only roots of three or more characters with a colon second, such as a drive letter
            // plus separator, reach here. UNC roots, whose second character is a backslash, skip
            // the mapping. With no network drives the map stays empty and is rebuilt on every such
            // call.
            if (strPathRoot.Length > 2 && strPathRoot.Substring(1, 1) == ":")
                {
                //  we will need to see if it's a local mapped network drive, so first we get the network mappings
                if (dctDriveMappings.Count == 0) GetNetworkTopology();

                //  not aware of ANY network paths matching, therefore the file was REALLY a local one!
                if (!dctDriveMappings.ContainsKey(strPathRoot))
                    throw new Exception("Unable to attach LOCAL FILES -- they must be on a network path or local share (e.g. \\\\MyPc\\c$\\MyFile.txt)!");

                // Swaps the drive root for its recorded network name, so the stored path names the
                // share rather than the local drive letter.
                strFileFound = strFileFound.Replace(strPathRoot, dctDriveMappings[strPathRoot]);
                }

            //  Files REALLY do have to exist!!!
            if (!File.Exists(strFileFound)) throw new Exception("File Does Not Exist!");

            // The set uses default case-sensitive comparison, so paths that differ only in case
            // are both kept.
            if (!ListOfFilesToAttach.Contains(strFileFound))
                {
                ListOfFilesToAttach.Add(strFileFound);
                }
            }
        }

    /// <summary>
    /// Returns the identifier as 32 hex digits without hyphens; a repeated file name gets the same
    /// identifier within this instance. The file itself is neither checked nor read.
    /// </summary>
    public string EmbedImageFile(string FileToEmbed)
        {
        Guid resourceId = Guid.Empty;
        if (!EmbeddedResources.ContainsKey(FileToEmbed))
            {
            resourceId = Guid.NewGuid();
            EmbeddedResources.Add(FileToEmbed, resourceId);
            }
        else
            {
            resourceId = EmbeddedResources[FileToEmbed];
            }

        return resourceId.ToString("N");
        }

    public string Subject { get; set; } = string.Empty;
    public enuPriorityLevel Priority { get; set; } = enuPriorityLevel.Normal;
    public string HtmlBody { get; set; } = string.Empty;
    public string TextBody { get; set; } = string.Empty;
    public bool HandleOptOuts { get; set; } = true;

    public void Send()
        {
        if (string.IsNullOrWhiteSpace(Subject)) throw new Exception("Missing Subject, this is required.");
        if (string.IsNullOrWhiteSpace(HtmlBody) && string.IsNullOrWhiteSpace(TextBody)) throw new Exception("Missing HtmlBody/TextBody content, one of these is required.");

        string jsonMessage = JsonConvert.SerializeObject(new MdlEmailsToService
            {
            EmailAddresses = EmailAddresses,
            FilesToAttach = ListOfFilesToAttach,
            EmbeddedResources = EmbeddedResources,
            HandleOptOuts = HandleOptOuts,
            HtmlBody = HtmlBody,
            TextBody = TextBody,
            MessageHeaders = dctMsgHeaders,
            Priority = Priority,
            SendMethod = SendMethod,
            Subject = Subject
            });
        //  MAILSERVERSOCKET ("host:port") points at another mail service
        string[] mailServer = (Environment.GetEnvironmentVariable("MAILSERVERSOCKET") ?? "192.168.187.230:30922").Split(':');
        using (var socket = new TcpClient { ReceiveTimeout = 3000 })
            {
            // A value without a colon or with a non-numeric port throws before connecting;
            // otherwise the connect is bounded by a 30-second wait.
            if (!socket.ConnectAsync(mailServer[0], int.Parse(mailServer[1])).Wait(30000) || !socket.Connected)
                {
                throw new Exception($"Cannot Connect to MailServerSocket on {mailServer[0]}:{mailServer[1]}!");
                }
            // The JSON goes out with no length prefix or terminator, and the connection is closed
            // when this using block ends.
            SendToClient(socket, jsonMessage);
            }
        }

    private void SendToClient(TcpClient clientSocket, string WhatToSend)
        {
        try
            {
            byte[] buff = Encoding.UTF8.GetBytes(WhatToSend);
            clientSocket.GetStream().Write(buff, 0, buff.Length);
            clientSocket.GetStream().Flush();
            }
        catch (Exception exc)
            {
            throw new Exception("Cannot send to MailServerSocket!", exc);
            }
        }

    /// <summary>
    /// A drive whose network-name lookup throws is skipped, and a failure to list drives leaves the
    /// map empty, which AttachFile then treats as no mapped drives.
    /// </summary>
    private void GetNetworkTopology()
        {
        dctDriveMappings.Clear();
        try
            {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                try
                    {
                    if (drive.DriveType == DriveType.Network)
                        dctDriveMappings[drive.Name] = ClsNetworking.GetUniversalName(drive.Name);
                    }
                catch
                    {
                    //  do NOTHING!
                    }
                }
            }
        catch
            {
            //  Do nothing -- but do not crash?
            }
        }

    /// <summary>
    /// MailAddress must parse the input and the host and user parts must also pass the checks
    /// below; null, blank or unparsable input returns false rather than throwing.
    /// </summary>
    public static bool IsValidEmail(string emailAddress)
        {
        bool blnRet = false;

        if (!string.IsNullOrWhiteSpace(emailAddress))
            {
            try
                {
                MailAddress m = new MailAddress(emailAddress);

                string[] host = m.Host.Split('.');

                // A host without a dot, such as a bare machine name, splits into one part and is
                // rejected.
                if (host.Length < 2)
                    {
                    blnRet = false;
                    }
                else if (host.Any(x => string.IsNullOrWhiteSpace(x)))
                    {
                    blnRet = false;
                    }
                else if (m.User.Contains(' '))
                    {
                    blnRet = false;
                    }
                else if (m.User.Split('.').Any(x => string.IsNullOrWhiteSpace(x)))
                    {
                    // As with the host, a dot at either end of the user part or two dots in a row
                    // leave an empty piece and fail.
                    blnRet = false;
                    }
                else
                    {
                    blnRet = true;
                    }
                }
            catch
                {
                }
            }
        return blnRet;
        }

    }
