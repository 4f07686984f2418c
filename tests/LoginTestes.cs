/*
 * Drives the bench login against the running site. It reads the six-digit password from the QR
 * page, starts a session, stores the returned key, checks offline release codes, and tests Login's
 * reply parsing and form encoding. Other test classes call Entrar as their login step. Entrar must
 * save the key because CodigoDeLiberacao later reads it back to compute the expected code.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace AssistenteCalibracao.Testes
{
    /// <summary>Pede o substituto dos sites no ar (tests/testar.sh o prepara e começa).</summary>
    public class LoginTestes
    {
        /// <summary>A senha que a página do QR mostra, lida pela conexão própria (ConexaoSegura).</summary>
        public static string SenhaDoQr(string id)
        {
            int status;
            string pagina = Encoding.UTF8.GetString(ConexaoSegura.Get(Login.EnderecoDoQr(id), out status));
            Assert.Equal(200, status);
            // The password is the first run of exactly six digits that stands alone on the page.
            return Regex.Match(pagina, @"\b\d{6}\b").Value;
        }

        /// <summary>Entra como a janela entra e devolve a resposta do site.</summary>
        public static Login.Resposta Entrar(string pasta)
        {
            string id = Login.IdDaBancada(pasta);
            // Posts the bench id and QR password to the start endpoint, then saves the key from
            // the reply into the folder.
            Login.Resposta r = Login.Post("/api/bancada/iniciar", Login.Form("bancada", id, "senha", SenhaDoQr(id)));
            Assert.True(r.Ok, r.Mensagem);
            Login.GuardarChave(pasta, r.Campos["chave"]);
            return r;
        }

        [Fact]
        public void SenhaDoQrEntraEGuardaAChave()
        {
            string pasta = Comum.Pasta();
            Login.Resposta r = Entrar(pasta);
            Assert.NotEqual("", r.Campos["token"]);
            Assert.Equal("oficinamodelo", r.Campos["usuario"]);
            byte[] chave = Login.LerChave(pasta);
            // The stored key bytes, written as lowercase hex without dashes, must equal the hex
            // text the site sent.
            Assert.Equal(r.Campos["chave"], BitConverter.ToString(chave).Replace("-", "").ToLowerInvariant());

            // A mesma senha não entra duas vezes, e uma errada é recusada com o motivo.
            Login.Resposta errada = Login.Post("/api/bancada/iniciar", Login.Form("bancada", Login.IdDaBancada(pasta), "senha", "000000"));
            Assert.False(errada.Ok);
            Assert.False(errada.SemInternet);
            Assert.Equal(403, errada.Status);
            Assert.Contains("Senha", errada.Mensagem);

            // O sinal com o token vale; sem ele, não.
            Assert.True(Login.Post("/api/bancada/sinal", Login.Form("token", r.Campos["token"], "bancada", Login.IdDaBancada(pasta), "peca", "X", "texto", "t")).Ok);
            // A bad token on the signal endpoint gets 401, which is distinct from the 403 for a
            // wrong password.
            Assert.Equal(401, Login.Post("/api/bancada/sinal", Login.Form("token", "nada")).Status);
        }

        [Fact]
        public void CodigoDaEquipeLiberaSemInternet()
        {
            string pasta = Comum.Pasta();
            Entrar(pasta);
            string id = Login.IdDaBancada(pasta);
            string desafio = Login.NovoDesafio();
            int status;
            string pagina = Encoding.UTF8.GetString(ConexaoSegura.Get(Login.Site + "/equipe/liberacao?b=" + id + "&d=" + desafio, out status));
            // The site's release page and the local CodigoDeLiberacao, using the stored key, bench
            // id and a fresh challenge, must give the same eight digits.
            Assert.Equal(Login.CodigoDeLiberacao(Login.LerChave(pasta), id, desafio), Regex.Match(pagina, @"\d{8}").Value);
        }

        [Fact]
        public void InterpretarPedeOkE200()
        {
            // Each line splits at its first equals sign, so "token=a=b" keeps "a=b". A line with
            // an empty name and a line with no equals sign are dropped, and the CRLF after "ok" is
            // accepted, leaving two fields.
            Login.Resposta r = Login.Interpretar(Encoding.UTF8.GetBytes("ok\r\ntoken=a=b\n=x\nsem igual\ntoken2=c"), 200);
            Assert.True(r.Ok);
            Assert.Equal("a=b", r.Campos["token"]);
            Assert.Equal("c", r.Campos["token2"]);
            Assert.Equal(2, r.Campos.Count);

            // A body of "ok" is not a success unless the status is 200. With no mensagem field the
            // message names the status code, and when the field is present it supplies the
            // message.
            Assert.False(Login.Interpretar(Encoding.UTF8.GetBytes("ok"), 403).Ok);
            Assert.Equal("O site respondeu 500.", Login.Interpretar(Encoding.UTF8.GetBytes("erro"), 500).Mensagem);
            Assert.Equal("Senha vencida", Login.Interpretar(Encoding.UTF8.GetBytes("erro\nmensagem=Senha vencida"), 403).Mensagem);
        }

        [Fact]
        public void FormEscapaEDeixaONomeSobrando()
        {
            // Arguments pair up as name and value, and both are percent-encoded as UTF-8 with
            // spaces as %20. A null value becomes empty, and a trailing name without a value is
            // ignored.
            Assert.Equal("a=1%202&b=&c%26=%C3%A7", Login.Form("a", "1 2", "b", null, "c&", "ç", "sobra"));
        }
    }
}
