/*
 * Holds a signed-in user's access and refresh tokens, user id, email and token expiry as plain
 * settable properties.
 */
using System;

namespace GrasshopperAI.Auth
{
    /// <summary>
    /// Authentication information data class
    /// </summary>
    public class AuthData
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string UserId { get; set; }
        public string Email { get; set; }
        public DateTime ExpiresAt { get; set; }
    }
}
