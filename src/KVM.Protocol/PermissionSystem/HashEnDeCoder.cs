// Stand-in for the maker's encoding of API keys, which cannot be had here: it encodes nothing, so no key
// matches it and sign-in stays refused while the API-token licence is off.
namespace KVM.Protocol.PermissionSystem
{
    public static class HashEnDeCoder
    {
        /// <summary>
        /// The encoded string: the stand-in gives null, which no request's key equals.
        /// </summary>
        public static string EncodeString(string text)
        {
            // The text is never read, so every input, null included, gets the same null.
            return null;
        }
    }
}
