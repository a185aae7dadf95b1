// Stand-in for the identity service, for tries and tests only: it publishes its metadata and the
// public half of an RSA key made at start, and signs a token for whatever a caller posts, checking
// no credentials.
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var app = WebApplication.CreateBuilder(args).Build();
var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}";

app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
    new { issuer = Issuer(request), jwks_uri = $"{Issuer(request)}/.well-known/jwks" });

app.MapGet("/.well-known/jwks", () => {
    var rsa = key.Rsa.ExportParameters(includePrivateParameters: false);
    return new { keys = new[] { new {
        kty = "RSA", use = "sig", alg = "RS256", kid = key.KeyId,
        n = Base64UrlEncoder.Encode(rsa.Modulus), e = Base64UrlEncoder.Encode(rsa.Exponent) } } };
});

// "audience" and "expires_in" shape the token; every other field becomes a claim, repeated fields
// repeated claims.
app.MapPost("/connect/token", async (HttpRequest request) => {
    var form = await request.ReadFormAsync();
    var seconds = int.TryParse(form["expires_in"], out var value) ? value : 3600;
    var expires = DateTime.UtcNow.AddSeconds(seconds);
    // Issued as long before the expiry as the lifetime, so a negative one gives an expired token.
    var issued = expires.AddSeconds(-Math.Abs(seconds));
    var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor {
        Issuer = Issuer(request),
        Audience = form["audience"],
        IssuedAt = issued,
        NotBefore = issued,
        Expires = expires,
        Subject = new ClaimsIdentity(form.Where(f => f.Key is not ("audience" or "expires_in"))
            .SelectMany(f => f.Value.Select(v => new Claim(f.Key, v ?? "")))),
        SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
    });
    return new { access_token = token };
});

app.Run();
