namespace Shared.Cryptography.Interface.Certificate
{
    public interface IReadCertificate
    {
        byte[] GetCertificate(string alias);

        byte[] GetP12(string alias);
    }
}
