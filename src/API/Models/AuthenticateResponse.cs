namespace API.Models
{
    /// <summary>
    /// API Model for user login information when the authentication request was successful
    /// </summary>
    public class AuthenticateResponse
    {
        public long Id { get; set; }
        public string UserRole { get; set; }
        public string Username { get; set; }
        public string Token { get; set; }


        /// <summary>
        /// Copies Id, Username and Role from the user. Password is never copied, so it stays out of
        /// the response.
        /// </summary>
        public AuthenticateResponse(Users.User user, string token)
        {
            Id = user.Id;
            Username = user.Username;
            UserRole = user.Role;
            Token = token;
        }
    }
}
