using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Encore.Tests;

/// <summary>The tests' own Ed25519 key pair; nothing here signs for the app's compiled-in keys.</summary>
public sealed class TestKey
{
    private readonly Ed25519PrivateKeyParameters _private = new(new SecureRandom());

    public byte[] Public => _private.GeneratePublicKey().GetEncoded();

    public byte[] Sign(byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _private);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    public static string Url64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>A licence token in the server's form: body.signature, both base64url.</summary>
    public string Token(string key, string device, DateTime issued, DateTime expires)
    {
        byte[] body = Encoding.UTF8.GetBytes(FormattableString.Invariant(
            $"{{\"v\":1,\"k\":\"{key}\",\"d\":\"{device}\",\"iat\":{(issued - DateTime.UnixEpoch).TotalSeconds},\"exp\":{(expires - DateTime.UnixEpoch).TotalSeconds}}}"));
        return Url64(body) + "." + Url64(Sign(body));
    }
}
