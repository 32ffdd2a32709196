using System.ComponentModel.DataAnnotations;

namespace API.Models
{
    /// <summary>
    /// API Model for user authentication requests
    /// </summary>
    public class AuthenticateRequest
    {
        /// <summary>
        /// Username and Password carry [Required], so model validation rejects a request that lacks
        /// either one.
        /// </summary>
        [Required]
        public string Username { get; set; }

        [Required]
        public string Password { get; set; }


        //Field is sent from webgui to autoselect the current extender id count
        public int BaseNumber { get; set; }

        /// <summary>
        /// ApiKey carries no [Required], so validation lets a request omit it.
        /// </summary>
        public string ApiKey { get; set; }
    }
}
