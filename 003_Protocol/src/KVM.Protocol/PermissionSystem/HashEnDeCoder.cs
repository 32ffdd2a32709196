using System;
using System.Security.Cryptography;
using System.Text;

namespace KVM.Protocol.PermissionSystem
{
    public static class HashEnDeCoder
    {
        /// <summary>The SHA-256 hash of the string, as hex digits.</summary>
        public static string EncodeString(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));
        }
    }
}
