/*
 * Walks the window through every tablet step, comparing the counter, title and button label with
 * the ETAPAS_TABLET array read by reflection. Then it checks going back, how the back button looks
 * under the mouse, and the switch to the TV box profile, whose network panel appears only on its
 * last step.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class GuiaTeste
{
    /// <summary>
    /// Steps come back as plain objects, so their fields are read by name through reflection; a
    /// missing field makes GetField return null and this call throw.
    /// </summary>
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
                // The last step is not clicked, because there the advance button starts the
                // install.
                if (i < etapas.Length - 1) j.Clicar("avancar");
            }
            j.Clicar("voltar");
            Assert.Equal("Preparo do tablet · passo 5 de 6", j.Texto("contador"));
            Assert.Equal(Campo(etapas[4], "Titulo"), j.Texto("tituloEtapa"));
            // "Voltar" é um botão fantasma: sob o mouse continua sem preenchimento.
            var voltar = j.Campo<Control>("voltar");
            // OnMouseEnter is protected, so it is invoked by reflection to put the button into its
            // hover state before drawing it.
            typeof(Control).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(voltar, new object[] { EventArgs.Empty });
            using (var imagem = new Bitmap(voltar.Width, voltar.Height))
            {
                voltar.DrawToBitmap(imagem, new Rectangle(0, 0, imagem.Width, imagem.Height));
                // One pixel 12 columns in, on the middle row, must equal BackColor, showing that
                // hovering paints no fill there.
                Assert.Equal(voltar.BackColor.ToArgb(), imagem.GetPixel(12, imagem.Height / 2).ToArgb());
            }

            j.Campo<ComboBox>("perfil").SelectedIndex = 1;
            // Pending window messages are pumped so the profile change settles before the counter
            // is read.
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
