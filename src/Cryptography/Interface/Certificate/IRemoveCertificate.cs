namespace Shared.Cryptography.Interface.Certificate
{
    public interface IRemoveCertificate
    {
        void RemoveCertificate(string alias);
    }
}
