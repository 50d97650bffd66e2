using System.Windows.Forms;
using Xunit;

public class GuiaTeste
{
    static string Campo(object etapa, string nome) { return (string)etapa.GetType().GetField(nome).GetValue(etapa); }

    [Fact]
    public void GuiaDoTabletEDaTvBox()
    {
        using (var j = new Janela())
        {
            var etapas = (object[])Janela.Estatico("ETAPAS_TABLET");
            Assert.Equal(6, etapas.Length);
            for (var i = 0; i < etapas.Length; i++)
            {
                Assert.Equal("Preparo do tablet · passo " + (i + 1) + " de 6", j.Texto("contador"));
                Assert.Equal(Campo(etapas[i], "Titulo"), j.Texto("tituloEtapa"));
                Assert.Equal(Campo(etapas[i], "Confirmacao"), j.Rotulo("avancar"));
                if (i < etapas.Length - 1) j.Clicar("avancar");
            }
            j.Clicar("voltar");
            Assert.Equal("Preparo do tablet · passo 5 de 6", j.Texto("contador"));
            Assert.Equal(Campo(etapas[4], "Titulo"), j.Texto("tituloEtapa"));

            j.Campo<ComboBox>("perfil").SelectedIndex = 1;
            Application.DoEvents();
            Assert.Equal("Preparo da TV box · passo 1 de 3", j.Texto("contador"));
            Assert.False(j.Campo<Panel>("painelRede").Visible);
            j.Clicar("avancar");
            j.Clicar("avancar");
            Assert.Equal("Preparo da TV box · passo 3 de 3", j.Texto("contador"));
            Assert.True(j.Campo<Panel>("painelRede").Visible);
            Assert.Equal("Instalar na TV box", j.Rotulo("avancar"));
        }
    }
}
