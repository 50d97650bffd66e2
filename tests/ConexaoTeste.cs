/*
 * Drives the TV box profile to its last step and checks the network status line as the IP field
 * gets a malformed address, an address that fails to connect, and one that connects and is
 * authorized.
 */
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
            j.UltimoPasso();

            j.Campo<TextBox>("ipTv").Text = "127.0.0.1";
            j.Clicar("avancar");
            Assert.Equal("Clique em Conectar e autorize este computador na TV antes de instalar.", j.Texto("statusRede"));
            Assert.Equal("Preparo da TV box · passo 3 de 3", j.Texto("contador"));

            // Three numbers give the same format message that NetworkEndpoint throws for text that
            // is not an address.
            j.Conectar("127.0.0");
            Assert.Equal("Digite o IP da TV, como 192.168.3.214, ou IP:porta.", j.Texto("statusRede"));

            j.Conectar("127.0.0.2");
            Assert.StartsWith("Não conectou: ", j.Texto("statusRede"));

            // No port was typed, so the status shows the endpoint with 5555 added.
            j.Conectar("127.0.0.1");
            Assert.Equal("Conectada e autorizada: 127.0.0.1:5555. Pode instalar.", j.Texto("statusRede"));
        }
    }
}
