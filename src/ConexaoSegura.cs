/*
 * Sends HTTPS requests over a plain TCP socket using a BouncyCastle TLS client, and returns the
 * response body together with the HTTP status. Get, Post and PostBytes all go through Pedir. Pedir
 * connects, runs the handshake, writes an HTTP/1.0 request and reads until the server closes, then
 * hands the raw bytes to Separar, which splits headers from body and undoes chunked encoding.
 * During the handshake, Cliente adds the SNI name and supplies Autenticacao, whose
 * NotifyServerCertificate runs Conferir on the server's chain. If Conferir returns a reason, the
 * handshake is aborted with a bad_certificate alert.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using CertificateRequest = Org.BouncyCastle.Crypto.Tls.CertificateRequest;

namespace AssistenteCalibracao
{
    // Conexão segura (https) para falar com o site.
    //
    // Quem cuida do TLS é o BouncyCastle (Crypto/TLS). O certificado do site é
    // conferido: nome, datas e cadeia até as raízes ISRG (Let's Encrypt) ou,
    // se não der, até as raízes do Windows.
    public static class ConexaoSegura
    {
        // A raiz ISRG X1.
        private const string IsrgX1 =
            "MIIFazCCA1OgAwIBAgIRAIIQz7DSQONZRGPgu2OCiwAwDQYJKoZIhvcNAQELBQAw"
            + "TzELMAkGA1UEBhMCVVMxKTAnBgNVBAoTIEludGVybmV0IFNlY3VyaXR5IFJlc2Vh"
            + "cmNoIEdyb3VwMRUwEwYDVQQDEwxJU1JHIFJvb3QgWDEwHhcNMTUwNjA0MTEwNDM4"
            + "WhcNMzUwNjA0MTEwNDM4WjBPMQswCQYDVQQGEwJVUzEpMCcGA1UEChMgSW50ZXJu"
            + "ZXQgU2VjdXJpdHkgUmVzZWFyY2ggR3JvdXAxFTATBgNVBAMTDElTUkcgUm9vdCBY"
            + "MTCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBAK3oJHP0FDfzm54rVygc"
            + "h77ct984kIxuPOZXoHj3dcKi/vVqbvYATyjb3miGbESTtrFj/RQSa78f0uoxmyF+"
            + "0TM8ukj13Xnfs7j/EvEhmkvBioZxaUpmZmyPfjxwv60pIgbz5MDmgK7iS4+3mX6U"
            + "A5/TR5d8mUgjU+g4rk8Kb4Mu0UlXjIB0ttov0DiNewNwIRt18jA8+o+u3dpjq+sW"
            + "T8KOEUt+zwvo/7V3LvSye0rgTBIlDHCNAymg4VMk7BPZ7hm/ELNKjD+Jo2FR3qyH"
            + "B5T0Y3HsLuJvW5iB4YlcNHlsdu87kGJ55tukmi8mxdAQ4Q7e2RCOFvu396j3x+UC"
            + "B5iPNgiV5+I3lg02dZ77DnKxHZu8A/lJBdiB3QW0KtZB6awBdpUKD9jf1b0SHzUv"
            + "KBds0pjBqAlkd25HN7rOrFleaJ1/ctaJxQZBKT5ZPt0m9STJEadao0xAH0ahmbWn"
            + "OlFuhjuefXKnEgV4We0+UXgVCwOPjdAvBbI+e0ocS3MFEvzG6uBQE3xDk3SzynTn"
            + "jh8BCNAw1FtxNrQHusEwMFxIt4I7mKZ9YIqioymCzLq9gwQbooMDQaHWBfEbwrbw"
            + "qHyGO0aoSCqI3Haadr8faqU9GY/rOPNk3sgrDQoo//fb4hVC1CLQJ13hef4Y53CI"
            + "rU7m2Ys6xt0nUW7/vGT1M0NPAgMBAAGjQjBAMA4GA1UdDwEB/wQEAwIBBjAPBgNV"
            + "HRMBAf8EBTADAQH/MB0GA1UdDgQWBBR5tFnme7bl5AFzgAiIyBpY9umbbjANBgkq"
            + "hkiG9w0BAQsFAAOCAgEAVR9YqbyyqFDQDLHYGmkgJykIrGF1XIpu+ILlaS/V9lZL"
            + "ubhzEFnTIZd+50xx+7LSYK05qAvqFyFWhfFQDlnrzuBZ6brJFe+GnY+EgPbk6ZGQ"
            + "3BebYhtF8GaV0nxvwuo77x/Py9auJ/GpsMiu/X1+mvoiBOv/2X/qkSsisRcOj/KK"
            + "NFtY2PwByVS5uCbMiogziUwthDyC3+6WVwW6LLv3xLfHTjuCvjHIInNzktHCgKQ5"
            + "ORAzI4JMPJ+GslWYHb4phowim57iaztXOoJwTdwJx4nLCgdNbOhdjsnvzqvHu7Ur"
            + "TkXWStAmzOVyyghqpZXjFaH3pO3JLF+l+/+sKAIuvtd7u+Nxe5AW0wdeRlN8NwdC"
            + "jNPElpzVmbUq4JUagEiuTDkHzsxHpFKVK7q4+63SM1N95R1NbdWhscdCb+ZAJzVc"
            + "oyi3B43njTOQ5yOf+1CceWxG1bQVs5ZufpsMljq4Ui0/1lvh+wjChP4kqKOJ2qxq"
            + "4RgqsahDYVvTH9w7jXbyLeiNdd8XM2w9U/t7y0Ff/9yi0GE44Za4rF2LN9d11TPA"
            + "mRGunUHBcnWEvgJBQl9nJEiU0Zsnvgc/ubhPgXRR4Xq37Z0j4r7g1SgEEzwxA57d"
            + "emyPxgcYxn/eR44/KJ4EBs+lVDR3veyJm+kXQ99b21/+jh5Xos1AnX5iItreGCc=";

        // A raiz ISRG X2.
        private const string IsrgX2 =
            "MIICGzCCAaGgAwIBAgIQQdKd0XLq7qeAwSxs6S+HUjAKBggqhkjOPQQDAzBPMQsw"
            + "CQYDVQQGEwJVUzEpMCcGA1UEChMgSW50ZXJuZXQgU2VjdXJpdHkgUmVzZWFyY2gg"
            + "R3JvdXAxFTATBgNVBAMTDElTUkcgUm9vdCBYMjAeFw0yMDA5MDQwMDAwMDBaFw00"
            + "MDA5MTcxNjAwMDBaME8xCzAJBgNVBAYTAlVTMSkwJwYDVQQKEyBJbnRlcm5ldCBT"
            + "ZWN1cml0eSBSZXNlYXJjaCBHcm91cDEVMBMGA1UEAxMMSVNSRyBSb290IFgyMHYw"
            + "EAYHKoZIzj0CAQYFK4EEACIDYgAEzZvVn4CDCuwJSvMWSj5cz3es3mcFDR0HttwW"
            + "+1qLFNvicWDEukWVEYmO6gbf9yoWHKS5xcUy4APgHoIYOIvXRdgKam7mAHf7AlF9"
            + "ItgKbppbd9/w+kHsOdx1ymgHDB/qo0IwQDAOBgNVHQ8BAf8EBAMCAQYwDwYDVR0T"
            + "AQH/BAUwAwEB/zAdBgNVHQ4EFgQUfEKWrt5LSDv6kviejM9ti6lyN5UwCgYIKoZI"
            + "zj0EAwMDaAAwZQIwe3lORlCEwkSHRhtFcP9Ymd70/aTSVaYgLXTWNLxBo1BfASdW"
            + "tL4ndQavEi51mI38AjEAi/V3bNTIZargCyzuFJ0nN6T5U6VR5CmD1/iQMVtCnwr1"
            + "/q4AaOeMSQ+2b1tbFfLn";

        // ---------------------------------------------------------------
        // Pedir via TLS (GET, POST-form, POST-bytes)
        // ---------------------------------------------------------------

        public static byte[] Get(string url, out int status)
        {
            // No body is passed, so Pedir sends neither Content-Type nor Content-Length.
            return Pedir("GET", url, null, null, null, out status);
        }

        /// <summary>
        /// A null form is sent as an empty body, which still produces Content-Length: 0. The caller
        /// must already have URL-encoded the form.
        /// </summary>
        public static byte[] Post(string url, string formulario, out int status)
        {
            return Pedir("POST", url,
                Encoding.UTF8.GetBytes(formulario ?? ""),
                "application/x-www-form-urlencoded", null, out status);
        }

        /// <summary>
        /// cabecalhos goes verbatim into the request head, so each header in it must end with \r\n.
        /// Null adds nothing.
        /// </summary>
        public static byte[] PostBytes(string url, byte[] corpo, string tipo,
            string cabecalhos, out int status)
        {
            return Pedir("POST", url, corpo ?? new byte[0], tipo, cabecalhos, out status);
        }

        /// <summary>
        /// Blocks until the server closes the connection, because with HTTP/1.0 and Connection:
        /// close the end of the stream is the only end-of-response signal. The whole response is
        /// held in memory before parsing.
        /// </summary>
        private static byte[] Pedir(string metodo, string url, byte[] corpo,
            string tipo, string extras, out int status)
        {
            Uri u = new Uri(url);
            string host = u.Host;
            using (TcpClient tcp = new TcpClient())
            {
                // Timeouts are in milliseconds, so each send or receive waits at most 20 seconds.
                tcp.ReceiveTimeout = 20000;
                tcp.SendTimeout = 20000;
                tcp.Connect(host, u.Port);
                TlsClientProtocol tls = new TlsClientProtocol(tcp.GetStream(), new SecureRandom());
                // Connect runs the whole handshake. If Autenticacao rejects the certificate, the
                // fatal alert surfaces here as an exception and no request is written.
                tls.Connect(new Cliente(host));
                Stream conexao = tls.Stream;

                // Header order is the request line, the fixed headers, the caller's extras, then
                // the body headers only when a body exists, and finally the blank line that ends
                // the head.
                string cab = metodo + " " + u.PathAndQuery + " HTTP/1.0\r\n"
                    + "Host: " + host + "\r\n"
                    + "User-Agent: AssistenteCalibracao\r\n"
                    + "Accept: */*\r\n"
                    + "Connection: close\r\n"
                    + extras
                    + (corpo != null ? "Content-Type: " + tipo + "\r\n"
                        + "Content-Length: " + corpo.Length.ToString() + "\r\n" : "")
                    + "\r\n";
                byte[] cabb = Encoding.ASCII.GetBytes(cab);
                conexao.Write(cabb, 0, cabb.Length);
                if (corpo != null && corpo.Length > 0)
                {
                    conexao.Write(corpo, 0, corpo.Length);
                }
                conexao.Flush();

                MemoryStream resposta = new MemoryStream();
                byte[] buffer = new byte[8192];
                int lidos;
                try
                {
                    // The loop ends when Read returns 0, at end of stream.
                    while ((lidos = conexao.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        resposta.Write(buffer, 0, lidos);
                    }
                }
                catch (TlsNoCloseNotifyException)
                {
                    // o site fechou a conexão sem avisar — tudo que veio está aí
                }
                // Errors while closing are ignored because the response is already complete in
                // memory.
                try { tls.Close(); } catch { }
                return Separar(resposta.ToArray(), out status);
            }
        }

        // Separa a resposta do site no cabeçalho e no corpo, e abre a codificação
        // chunked se preciso.
        public static byte[] Separar(byte[] r, out int status)
        {
            // Looks for the first CRLF CRLF, the blank line between headers and body. fim is the
            // index of its first byte.
            int fim = -1;
            for (int i = 0; i + 3 < r.Length; i++)
            {
                if (r[i] == 13 && r[i + 1] == 10 && r[i + 2] == 13 && r[i + 3] == 10)
                {
                    fim = i;
                    break;
                }
            }
            // Without that separator the headers are incomplete, so nothing is returned.
            if (fim < 0)
            {
                throw new Exception("resposta incompleta do site");
            }
            string cabecalho = Encoding.ASCII.GetString(r, 0, fim);
            string[] linhas = cabecalho.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            // The status is the second space-separated token of the status line: "HTTP/1.1 200 OK"
            // gives 200. Fewer than two tokens, or a non-numeric code, throws.
            string[] partes = linhas[0].Split(' ');
            if (partes.Length < 2 || !int.TryParse(partes[1], out status))
            {
                throw new Exception("resposta estranha do site");
            }
            bool chunked = false;
            // Header names are compared case-insensitively. Any Transfer-Encoding line mentioning
            // chunked switches to chunk decoding.
            foreach (string ln in linhas)
            {
                if (ln.ToLowerInvariant().StartsWith("transfer-encoding:")
                    && ln.ToLowerInvariant().Contains("chunked"))
                {
                    chunked = true;
                }
            }
            // Skips the four separator bytes.
            int inicio = fim + 4;
            MemoryStream corpo = new MemoryStream();
            // Without chunking, the body is everything after the headers; Content-Length is not
            // consulted.
            if (!chunked)
            {
                corpo.Write(r, inicio, r.Length - inicio);
                return corpo.ToArray();
            }
            // chunked: tamanho em hex, \r\n, dado, \r\n, repete até chunk 0
            int pos = inicio;
            while (pos < r.Length)
            {
                int fimLinha = pos;
                // Finds the CRLF that ends the size line. If there is none, fimLinha stops at the
                // last byte index.
                while (fimLinha + 1 < r.Length && !(r[fimLinha] == 13 && r[fimLinha + 1] == 10))
                {
                    fimLinha++;
                }
                // Chunk extensions after ';' are dropped before the size is parsed as hexadecimal:
                // "1a;x=y" gives 26.
                string tam = Encoding.ASCII.GetString(r, pos, fimLinha - pos).Split(';')[0].Trim();
                int tamanho = Convert.ToInt32(tam, 16);
                // A zero-size chunk is the last one, so decoding stops there.
                if (tamanho == 0)
                {
                    break;
                }
                int ini = fimLinha + 2;
                int disponivel = r.Length - ini;
                // If the response was cut short, only the bytes actually present are copied.
                int ler = tamanho < disponivel ? tamanho : disponivel;
                corpo.Write(r, ini, ler);
                // This skips the data and its trailing \r\n. Example: "5\r\nhello\r\n" at pos=0
                // gives fimLinha=1, ini=3, next pos=10. Trailers after the 0 chunk are not read.
                pos = ini + tamanho + 2;
            }
            return corpo.ToArray();
        }

        // ---------------------------------------------------------------
        // Conferência do certificado do site
        // ---------------------------------------------------------------

        // null se a cadeia é boa; senão a explicação em português.
        public static string Conferir(List<X509Certificate> cadeia, string host, DateTime agora)
        {
            // Returns null when the chain passes, otherwise a Portuguese message for the user.
            // cadeia[0] is taken as the server's own certificate and the rest as the intermediates
            // it sent.
            if (cadeia.Count == 0)
            {
                return "o site não mandou certificado";
            }
            X509Certificate folha = cadeia[0];
            if (!NomeConfere(folha, host))
            {
                return "o certificado não é de " + host;
            }
            // Allows two days of slack on each side of the validity period, to tolerate a skewed
            // clock.
            if (agora < folha.NotBefore.AddDays(-2) || agora > folha.NotAfter.AddDays(2))
            {
                return "certificado fora da validade (confira a data do Windows)";
            }
            // Both roots are parsed from their base64 DER text on every call.
            List<X509Certificate> raizes = new List<X509Certificate>();
            foreach (string b64 in new string[] { IsrgX1, IsrgX2 })
            {
                raizes.Add(new X509CertificateParser().ReadCertificate(Convert.FromBase64String(b64)));
            }
            X509Certificate atual = folha;
            // Walks at most five issuer links upward from the leaf. Each step first checks the
            // current certificate against the embedded roots by issuer name and signature. Failing
            // that, the first sent certificate whose subject matches and whose key verifies the
            // signature becomes the next step. Example: a leaf issued by an intermediate that an
            // embedded root signed succeeds on the second step.
            for (int salto = 0; salto < 5; salto++)
            {
                foreach (X509Certificate raiz in raizes)
                {
                    if (atual.IssuerDN.Equivalent(raiz.SubjectDN) && Assinado(atual, raiz))
                    {
                        return null;
                    }
                }
                X509Certificate pai = null;
                for (int i = 1; i < cadeia.Count; i++)
                {
                    if (atual.IssuerDN.Equivalent(cadeia[i].SubjectDN)
                        && Assinado(atual, cadeia[i]))
                    {
                        pai = cadeia[i];
                        break;
                    }
                }
                // GetBasicConstraints returns a negative value for a non-CA certificate. So the
                // walk ends when the parent isn't a CA, and also when no parent is found.
                if (pai == null || pai.GetBasicConstraints() < 0)
                {
                    break;
                }
                atual = pai;
            }
            // Falls back to the Windows chain engine, using the sent intermediates as extra
            // candidates and skipping revocation checks. Any exception counts as failure.
            try
            {
                X509Chain cc = new X509Chain();
                cc.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                for (int i = 1; i < cadeia.Count; i++)
                {
                    cc.ChainPolicy.ExtraStore.Add(new X509Certificate2(cadeia[i].GetEncoded()));
                }
                if (cc.Build(new X509Certificate2(folha.GetEncoded())))
                {
                    return null;
                }
            }
            catch { }
            return "certificado do site não confere";
        }

        /// <summary>
        /// Verify throws when the signature doesn't match the parent's public key, so success maps
        /// to true and any exception to false.
        /// </summary>
        private static bool Assinado(X509Certificate filho, X509Certificate pai)
        {
            try
            {
                filho.Verify(pai.GetPublicKey());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only subject alternative names of type 2 (dNSName) are considered and the subject common
        /// name is ignored, so a certificate without DNS SANs never matches.
        /// </summary>
        private static bool NomeConfere(X509Certificate c, string host)
        {
            host = host.ToLowerInvariant();
            List<string> nomes = new List<string>();
            // An error while reading the extension leaves the name list empty, which makes the
            // check fail.
            try
            {
                ICollection sans = c.GetSubjectAlternativeNames();
                if (sans != null)
                {
                    foreach (IList item in sans)
                    {
                        int tipo = Convert.ToInt32(item[0]);
                        if (tipo == 2)
                        {
                            nomes.Add(Convert.ToString(item[1]).ToLowerInvariant());
                        }
                    }
                }
            }
            catch { }
            foreach (string n in nomes)
            {
                if (n == host)
                {
                    return true;
                }
                if (n.StartsWith("*.") && host.EndsWith(n.Substring(1)) && host.IndexOf('.') == host.Length - n.Length + 1)
                {
                    return true;
                }
            }
            return false;
        }

        // ---------------------------------------------------------------
        // Cliente TLS (BouncyCastle)
        // ---------------------------------------------------------------

        private class Cliente : DefaultTlsClient
        {
            /// <summary>
            /// The same host is used both for SNI and for the name check.
            /// </summary>
            private readonly string host;

            public Cliente(string host)
            {
                this.host = host;
            }

            public override IDictionary GetClientExtensions()
            {
                // Starts from the default extensions, so only the server name is added.
                IDictionary ext = TlsExtensionsUtilities.EnsureExtensionsInitialised(base.GetClientExtensions());
                TlsExtensionsUtilities.AddServerNameExtension(ext,
                    new ServerNameList(new ArrayList { new ServerName(0, host) })); // SNI host_name
                return ext;
            }

            /// <summary>
            /// Each handshake gets its own Autenticacao, bound to the same host.
            /// </summary>
            public override TlsAuthentication GetAuthentication()
            {
                return new Autenticacao(host);
            }
        }

        private class Autenticacao : TlsAuthentication
        {
            private readonly string host;

            public Autenticacao(string host)
            {
                this.host = host;
            }

            /// <summary>
            /// Returning null sends no client certificate when the server asks for one.
            /// </summary>
            public TlsCredentials GetClientCredentials(CertificateRequest certificateRequest)
            {
                return null;
            }

            /// <summary>
            /// Rebuilds the chain in the order the server sent it, since Conferir expects the leaf
            /// first, and checks it against the current UTC time.
            /// </summary>
            public void NotifyServerCertificate(Certificate serverCertificate)
            {
                List<X509Certificate> cadeia = new List<X509Certificate>();
                foreach (Org.BouncyCastle.Asn1.X509.X509CertificateStructure c in serverCertificate.GetCertificateList())
                {
                    cadeia.Add(new X509Certificate(c));
                }
                string motivo = Conferir(cadeia, host, DateTime.UtcNow);
                if (motivo != null)
                {
                    // The thrown alert aborts the handshake and carries the Portuguese reason as
                    // its inner exception.
                    throw new TlsFatalAlert(AlertDescription.bad_certificate, new Exception(motivo));
                }
            }
        }
    }
}
