using System.Windows.Forms;
using Xunit;

public class ConexaoTeste
{
    [Fact]
    public void ConectarTvBoxPeloIp()
    {
        Aparelho.Novo("tvbox");
        using (var j = new Janela())
        {
            j.Campo<ComboBox>("perfil").SelectedIndex = 1;
            j.Clicar("avancar");
            j.Clicar("avancar");
            var ip = j.Campo<TextBox>("ipTv");

            ip.Text = "127.0.0.1";
            j.Clicar("avancar");
            Assert.Equal("Clique em Conectar e autorize este computador na TV antes de instalar.", j.Texto("statusRede"));
            Assert.Equal("Preparo da TV box · passo 3 de 3", j.Texto("contador"));

            ip.Text = "127.0.0";
            j.Clicar("conectarRede");
            Assert.Equal("Digite o IP da TV, como 192.168.3.214, ou IP:porta.", j.Texto("statusRede"));

            ip.Text = "127.0.0.2";
            j.Clicar("conectarRede");
            j.Esperar(() => !j.Campo<bool>("conectandoRede"));
            Assert.StartsWith("Não conectou: ", j.Texto("statusRede"));

            ip.Text = "127.0.0.1";
            j.Clicar("conectarRede");
            j.Esperar(() => !j.Campo<bool>("conectandoRede"));
            Assert.Equal("Conectada e autorizada: 127.0.0.1:5555. Pode instalar.", j.Texto("statusRede"));
        }
    }
}
