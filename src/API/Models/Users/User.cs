namespace API.Models.Users
{
    /// <summary>
    /// BD Model for user details
    /// </summary>
    public class User
    {
        public long Id { get; set; }
        public string Username { get; set; }
        public string Role { get; set; }
        /// <summary>
        /// AuthenticateResponse never copies Password, so it stays out of login responses.
        /// </summary>
        public string Password { get; set; }
    }
}
