/*
 * Holds the Secret string that JwtMiddleware turns into its signing key.
 */
namespace API.Helpers
{
    public class AppSettings
    {
        public string Secret { get; set; }
    }
}
