// Stand-in for the XSystem.Security.Cryptography package, which is not served here. It holds only
// the member that evreLor calls (Extensions.MD5Hash) and hands the work on to the framework's MD5.
namespace XSystem.Security.Cryptography;

public class MD5CryptoServiceProvider
{
    public byte[] ComputeHash(byte[] buffer) => System.Security.Cryptography.MD5.HashData(buffer);
}
