namespace Shared.Cryptography.Interface.Certificate
{
    public interface IStoreCertificate
    {
        void StoreCertificate(string alias, byte[] certificate);

        void StoreP12(string alias, byte[] p12);
    }
}
