/*
 * Runs for each request and reads the token after the last space of the Authorization header. It
 * validates the token's signature with the configured Secret and parses its NameId claim as an
 * integer account id. It stores the matching user from IUserService in HttpContext.Items["User"].
 * Any failure leaves Items unset, and the request always continues to the next middleware.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using API.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace API.Helpers
{
    public class JwtMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly AppSettings _appSettings;

        public JwtMiddleware(RequestDelegate next, IOptions<AppSettings> appSettings)
        {
            _next = next;
            _appSettings = appSettings.Value;
        }

        /// <summary>
        /// IUserService arrives as an Invoke parameter, so it is resolved per request and not held
        /// by this singleton middleware.
        /// </summary>
        public async Task Invoke(HttpContext context, IUserService userService)
        {
            // With "Bearer abc" this gives "abc"; a value without a space is used whole.
            var token = context.Request.Headers["Authorization"].FirstOrDefault()?.Split(" ").Last();

            if (token != null)
                attachUserToContext(context, userService, token);

            await _next(context);
        }

        private void attachUserToContext(HttpContext context, IUserService userService, string token)
        {
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                // The secret's ASCII bytes form the HMAC key, so tokens must be signed with the
                // same string.
                var key = Encoding.ASCII.GetBytes(_appSettings.Secret);
                
                // Only the signature and lifetime are checked; zero clock skew means a token is
                // rejected the moment it expires.
                tokenHandler.ValidateToken(token, new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(key),
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ClockSkew = TimeSpan.Zero
                }, out SecurityToken validatedToken);

                var jwtToken = (JwtSecurityToken)validatedToken;
                // If the claim is missing, First throws; if its value is not an integer, Parse
                // throws. Either exception lands in the empty catch, and the request then goes on
                // without a user.
                var accountId = int.Parse(jwtToken.Claims.First(x => x.Type == JwtRegisteredClaimNames.NameId).Value);
                
                context.Items["User"] = userService.GetById(accountId);
            }
            catch
            {
            }
        }
    }
}
