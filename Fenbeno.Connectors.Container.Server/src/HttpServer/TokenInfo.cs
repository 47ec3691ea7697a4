/*
 * Carries the token values that the callback route passes to its view.
 */
namespace Fenbeno.Connectors.Container.Server.HttpServer
{
    public class TokenInfo
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public string ExpireAt { get; set; }
    }
}
