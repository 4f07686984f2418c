/*
 * Checks the TLS helper ConexaoSegura offline, covering certificate name, validity window and
 * trust, and the splitting of raw HTTP responses. One RSA key pair signs every test certificate
 * itself, so none of them chains to a trusted root. Once name and dates pass, the result is
 * therefore always the trust refusal. Separar gets raw bytes covering chunked and plain bodies and
 * two malformed responses.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace AssistenteCalibracao.Testes
{
    public class ConexaoSeguraTestes
    {
        /// <summary>
        /// Shared by every certificate in the class, so the key is generated only once.
        /// </summary>
        static readonly AsymmetricCipherKeyPair par = Chaves();

        static AsymmetricCipherKeyPair Chaves()
        {
            RsaKeyPairGenerator g = new RsaKeyPairGenerator();
            g.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            return g.GenerateKeyPair();
        }

        /// <summary>Um certificado assinado por ele mesmo, com o nome dado no subjectAltName.</summary>
        static X509Certificate Certificado(string nome, DateTime de, DateTime ate)
        {
            X509V3CertificateGenerator g = new X509V3CertificateGenerator();
            // Issuer and subject carry the same name, and the certificate is signed with its own
            // key, which makes it self-signed.
            g.SetSerialNumber(BigInteger.One);
            g.SetIssuerDN(new X509Name("CN=Teste"));
            g.SetSubjectDN(new X509Name("CN=Teste"));
            g.SetNotBefore(de);
            g.SetNotAfter(ate);
            g.SetPublicKey(par.Public);
            // The host name appears only in the subjectAltName DNS entry, so matching has to read
            // that extension rather than the common name.
            g.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, nome)));
            return g.Generate(new Asn1SignatureFactory("SHA256WithRSA", par.Private));
        }

        /// <summary>
        /// Builds a one-certificate chain valid for one year and checks it against the host at the
        /// given moment.
        /// </summary>
        static string Conferir(string nome, string host, DateTime agora)
        {
            X509Certificate c = Certificado(nome, new DateTime(2026, 1, 1), new DateTime(2027, 1, 1));
            return ConexaoSegura.Conferir(new List<X509Certificate> { c }, host, agora);
        }

        [Fact]
        public void ConferirRecusaNomeDatasECadeia()
        {
            DateTime dentro = new DateTime(2026, 6, 1);
            // An empty chain is refused before any other check runs.
            Assert.Equal("o site não mandou certificado", ConexaoSegura.Conferir(new List<X509Certificate>(), "a.example", dentro));
            Assert.Equal("o certificado não é de outro.example", Conferir("tortarex.example", "outro.example", dentro));
            // Dois dias de folga para cada lado.
            Assert.Contains("fora da validade", Conferir("tortarex.example", "tortarex.example", new DateTime(2027, 1, 4)));
            // Three days before the start date is outside the window, just as three days after the
            // end date is.
            Assert.Contains("fora da validade", Conferir("tortarex.example", "tortarex.example", new DateTime(2025, 12, 29)));
            // Nome e datas certos, mas ninguém confia em quem assinou.
            Assert.Equal("certificado do site não confere", Conferir("tortarex.example", "TORTAREX.example", new DateTime(2027, 1, 2)));
        }

        [Fact]
        public void CuringaCobreUmRotuloSo()
        {
            DateTime dentro = new DateTime(2026, 6, 1);
            // A wildcard covers exactly one label. The one-label host passes the name check and
            // fails only on trust, while a two-label host or the bare domain fail on name.
            Assert.Equal("certificado do site não confere", Conferir("*.example.com", "a.example.com", dentro));
            Assert.Equal("o certificado não é de a.b.example.com", Conferir("*.example.com", "a.b.example.com", dentro));
            Assert.Equal("o certificado não é de example.com", Conferir("*.example.com", "example.com", dentro));
        }

        [Fact]
        public void SepararAbreChunked()
        {
            int status;
            // The chunk-size line has an extension after a semicolon and the header value is in
            // mixed case, and both are accepted. The 404 status is returned along with the joined
            // body.
            byte[] r = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nTransfer-Encoding: Chunked\r\n\r\n5;x=y\r\nhello\r\n1\r\n!\r\n0\r\n\r\n");
            Assert.Equal("hello!", Encoding.ASCII.GetString(ConexaoSegura.Separar(r, out status)));
            Assert.Equal(404, status);

            // Without chunked encoding the body is everything after the blank line. Content-Length
            // says 3, yet all five bytes come back, and the leading 5 is not read as a chunk size.
            byte[] simples = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 3\r\n\r\n5\r\nab");
            Assert.Equal("5\r\nab", Encoding.ASCII.GetString(ConexaoSegura.Separar(simples, out status)));
            // A response without the blank line that ends the headers, or with a non-numeric
            // status, throws.
            Assert.Throws<Exception>(() => ConexaoSegura.Separar(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n"), out status));
            Assert.Throws<Exception>(() => ConexaoSegura.Separar(Encoding.ASCII.GetBytes("HTTP/1.1 xx OK\r\n\r\n"), out status));
        }
    }
}
