/*
 * Edits one file of a fresh tablet copy before provisioning through the window, then checks the
 * resulting state text and whether the app package file appeared. Another owner, an old SDK level
 * and an unsupported ABI list are refused, while a device with an account still gets the app but
 * no owner.
 */
using System.IO;
using Xunit;

// Os aparelhos que Trabalhar recusa, ou aceita só em parte, pela janela e pelo stand-in do adb.
public class RecusaTeste
{
    // Muda um arquivo da cópia do aparelho e provisiona pela janela; devolve o texto do estado.
    static string Provisionar(string aparelho, string arquivo, System.Func<string, string> mudar)
    {
        var caminho = Path.Combine(aparelho, arquivo);
        // A missing file is read as empty, so mudar can create it.
        File.WriteAllText(caminho, mudar(File.Exists(caminho) ? File.ReadAllText(caminho) : ""));
        using (var j = new Janela())
        {
            j.UltimoPasso();
            j.Instalar();
            return j.Texto("estado");
        }
    }

    static bool Instalado(string aparelho) { return File.Exists(Path.Combine(aparelho, "pacotes", "br.com.soldevan.tablet")); }

    [Fact]
    public void AparelhosRecusados()
    {
        var outroDono = Aparelho.Novo("tablet");
        Assert.Contains("O aparelho já é gerenciado por outra aplicação.", Provisionar(outroDono, "dono", _ => "com.outro.mdm/com.outro.mdm.Admin\n"));
        Assert.False(Instalado(outroDono));

        var comConta = Aparelho.Novo("tablet");
        // Writing the contas file gives the device one configured account.
        var estado = Provisionar(comConta, "contas", _ => "pessoa@example.com com.google\n");
        Assert.StartsWith("SM-X200 instalado, sem gerenciamento.", estado);
        Assert.Contains("Há contas configuradas. O app será instalado, mas o gerenciamento não será ativado.", estado);
        Assert.True(Instalado(comConta));
        // No dono file in the copy means no owner was set.
        Assert.False(File.Exists(Path.Combine(comConta, "dono")));

        Assert.Contains("Este APK precisa de Android 8 ou superior.", Provisionar(Aparelho.Novo("tablet"), "props", p => p.Replace("sdk=34", "sdk=25")));
        var x86 = Aparelho.Novo("tablet");
        // Only the ABI list line is changed, to x86 entries, leaving everything else as in the
        // model.
        Assert.Contains("Arquitetura não suportada por este APK.", Provisionar(x86, "props", p => p.Replace("abilist=arm64-v8a,armeabi-v7a,armeabi", "abilist=x86_64,x86")));
        Assert.False(Instalado(x86));
    }
}
