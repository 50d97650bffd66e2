/*
 * Provisions fresh copies of the tablet and TV box models through the window, then reads the
 * copy's files to check the installed app, the device owner, which packages were disabled, and the
 * accessibility and app-op settings. A third test runs first with no device set, expects a retry
 * label, then supplies a device and finishes.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class ProvisionamentoTeste
{
    static string Ler(string aparelho, string arquivo) { return File.ReadAllText(Path.Combine(aparelho, arquivo)); }

    static void Concluido(Janela j)
    {
        // The state text is passed as the assertion message, so a failed run shows why.
        Assert.True(j.Rotulo("avancar") == "Provisionar outro aparelho", j.Texto("estado"));
        // Every step label must start with a check mark once provisioning completes.
        foreach (var passo in j.Campo<Label[]>("passos")) Assert.StartsWith("✓", passo.Text);
    }

    [Fact]
    public void ProvisionarTablet()
    {
        var aparelho = Aparelho.Novo("tablet");
        using (var j = new Janela())
        {
            j.UltimoPasso();
            j.Instalar();
            Concluido(j);
            Assert.StartsWith("SM-X200 gerenciado.", j.Texto("estado"));
        }
        Assert.Contains("package: br.com.soldevan.tablet", Ler(aparelho, "pacotes/br.com.soldevan.tablet"));
        Assert.Equal("br.com.soldevan.tablet/br.com.soldevan.tablet.AdminReceiver\n", Ler(aparelho, "dono"));
        Assert.Equal("com.google.android.webview\n", Ler(aparelho, "webview"));
        Assert.Contains("versionName: 124.", Ler(aparelho, "pacotes/com.google.android.webview"));
    }

    [Fact]
    public void ProvisionarTvBox()
    {
        var aparelho = Aparelho.Novo("tvbox");
        using (var j = new Janela())
        {
            j.Campo<ComboBox>("perfil").SelectedIndex = 1;
            j.UltimoPasso();
            j.Conectar("127.0.0.1");
            j.Instalar();
            Concluido(j);
            // Carriage returns are removed so the counts line matches with plain newlines.
            Assert.Contains("\nApps da lista: 6 desativados, 1 já desativados, 8 ausentes.\n", j.Texto("estado").Replace("\r", ""));
        }
        var desativados = Ler(aparelho, "desativados");
        foreach (var pacote in ProvisioningPolicy.TvPackages)
            if (File.Exists(Path.Combine(aparelho, "pacotes", pacote))) Assert.Contains(pacote + "\n", desativados);
        Assert.Equal("br.com.soldevan.tablet/br.com.soldevan.tablet.AdminReceiver\n", Ler(aparelho, "dono"));
        Assert.Contains("enabled_accessibility_services=" + ProvisioningPolicy.UpdateService + "\n", Ler(aparelho, "secure"));
        Assert.Contains("accessibility_enabled=1\n", Ler(aparelho, "secure"));
        Assert.Contains("br.com.soldevan.tablet REQUEST_INSTALL_PACKAGES allow\n", Ler(aparelho, "appops"));
    }

    [Fact]
    public void TentarDeNovoEProvisionarOutro()
    {
        // Clearing ADB_APARELHO leaves no device for the first run, so the install fails and the
        // button offers a retry.
        Environment.SetEnvironmentVariable("ADB_APARELHO", null);
        using (var j = new Janela())
        {
            j.UltimoPasso();
            j.Instalar();
            Assert.Equal("Tentar de novo", j.Rotulo("avancar"));

            // A fresh tablet copy is set before retrying, and the same window then finishes.
            Aparelho.Novo("tablet");
            j.Instalar();
            Concluido(j);

            // After success the same button restarts the guide at step 1 with the profile
            // selectable again.
            j.Clicar("avancar");
            Assert.Equal("Preparo do tablet · passo 1 de 6", j.Texto("contador"));
            Assert.True(j.Campo<ComboBox>("perfil").Enabled);
        }
    }
}
