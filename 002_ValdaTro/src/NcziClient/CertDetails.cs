/*
 * Certificate description made of four strings; HasPrivateKey is text, not bool.
 */
namespace ValdaTro
{
    public class CertDetails
    {
        public string Name { get; set; }
        public string HasPrivateKey { get; set; }
        public string Location { get; set; }
        public string Issuer { get; set; }
    }
}
