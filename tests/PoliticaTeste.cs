/*
 * Calls ProvisioningPolicy directly with canned adb output to check its rules: exactly one
 * authorized device, the IP endpoint format, reading the device owner, merging the accessibility
 * list, and disabling TV packages before installing. Roteiro answers the adb commands that
 * PrepareAndInstall sends and records them. It can also be set to leave a package enabled,
 * re-enable one, drop the end marker, add stray output or return a bad user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class PoliticaTeste
{
    /// <summary>
    /// Header line of the device list; each case appends its device lines after it.
    /// </summary>
    const string Lista = "List of devices attached\n";

    [Fact]
    public void UmSoAparelhoAutorizado()
    {
        // A list holding only a blank line counts as zero devices.
        Assert.Contains("Foram encontrados 0.", Assert.ThrowsAny<Exception>(() => ProvisioningPolicy.SingleDevice(Lista + "\n")).Message);
        // Two devices are rejected even though only one is authorized, so unauthorized entries are
        // counted too.
        Assert.Contains("Foram encontrados 2.", Assert.ThrowsAny<Exception>(() => ProvisioningPolicy.SingleDevice(Lista + "R83W70\tdevice usb:1-1\nXYZ\tunauthorized usb:1-2\n")).Message);
        Assert.StartsWith("Aparelho não autorizado ou offline.", Assert.ThrowsAny<Exception>(() => ProvisioningPolicy.SingleDevice(Lista + "R83W70\tunauthorized usb:1-1\n")).Message);
        // Fields after the state are ignored and only the serial is returned.
        Assert.Equal("R83W70", ProvisioningPolicy.SingleDevice(Lista + "R83W70\tdevice usb:1-1 product:a model:b device:c transport_id:1\n"));
        // A USB serial fails when the expected endpoint is a network address, because the listed
        // device must be that endpoint.
        Assert.StartsWith("O aparelho conectado não é o IP informado.", Assert.ThrowsAny<Exception>(() => ProvisioningPolicy.RequireNetworkDevice(Lista + "R83W70\tdevice usb:1-1\n", "127.0.0.1:5555")).Message);
    }

    [Fact]
    public void EnderecoDaTvBox()
    {
        Assert.Equal("192.168.3.10:5555", ProvisioningPolicy.NetworkEndpoint(" 192.168.003.010 "));
        Assert.Equal("IP inválido: cada número deve estar entre 0 e 255.", Assert.ThrowsAny<Exception>(() => ProvisioningPolicy.NetworkEndpoint("192.168.3.256")).Message);
        // The values just outside 1 to 65535 on both ends get the same message.
        foreach (var porta in new[] { "0", "65536" })
            Assert.Equal("Porta inválida: use um número entre 1 e 65535.", Assert.ThrowsAny<Exception>(() => ProvisioningPolicy.NetworkEndpoint("192.168.3.10:" + porta)).Message);
        Assert.Equal("Digite o IP da TV, como 192.168.3.214, ou IP:porta.", Assert.ThrowsAny<Exception>(() => ProvisioningPolicy.NetworkEndpoint("tv-da-sala")).Message);
    }

    [Fact]
    public void DonoDoAparelho()
    {
        // Builds policy state text with the given admin inside ComponentInfo braces under a Device
        // Owner heading.
        Func<string, string> politica = admin => "Current Device Policy Manager state:\n  Device Owner: \n    admin=ComponentInfo{" + admin + "}\n    name=\n";
        Assert.True(ProvisioningPolicy.IsZalvotecOwner(ProvisioningPolicy.DeviceOwner(politica("br.com.soldevan.tablet/.AdminReceiver"))));
        // Both the short and the fully qualified form of the receiver class are accepted as owner.
        Assert.True(ProvisioningPolicy.IsZalvotecOwner(ProvisioningPolicy.DeviceOwner(politica("br.com.soldevan.tablet/br.com.soldevan.tablet.AdminReceiver"))));
        Assert.Equal("com.outro.mdm/.Admin", ProvisioningPolicy.DeviceOwner(politica("com.outro.mdm/.Admin")));
        Assert.False(ProvisioningPolicy.IsZalvotecOwner("com.outro.mdm/.Admin"));
        // An admin listed only under Enabled Device Admins is not an owner, so the result is
        // empty.
        Assert.Equal("", ProvisioningPolicy.DeviceOwner("Current Device Policy Manager state:\n  Enabled Device Admins (User 0):\n    ComponentInfo{com.outro.mdm/.Admin}\n"));
    }

    [Fact]
    public void AcessibilidadeEInstalacao()
    {
        const string Servico = ProvisioningPolicy.UpdateService;
        // A literal null and an empty setting both leave only the update service.
        Assert.Equal(Servico, ProvisioningPolicy.MergeAccessibility("null\n"));
        Assert.Equal(Servico, ProvisioningPolicy.MergeAccessibility(""));
        Assert.Equal("a.b/a.b.Leitor:" + Servico, ProvisioningPolicy.MergeAccessibility("a.b/a.b.Leitor:br.com.soldevan.tablet/.TvUpdateAccessibilityService"));
        // Duplicates are dropped and the first position kept: service, reader, service becomes
        // service, reader.
        Assert.Equal(Servico + ":a.b/.Leitor", ProvisioningPolicy.MergeAccessibility(Servico + ":a.b/.Leitor:" + Servico));
        // One entry that is not in package/class form makes the whole list rejected.
        Assert.StartsWith("Lista de acessibilidade inesperada", Assert.ThrowsAny<Exception>(() => ProvisioningPolicy.MergeAccessibility("a.b/.Leitor:lixo de shell")).Message);
        Assert.True(ProvisioningPolicy.HasUpdateService("a.b/.Leitor:br.com.soldevan.tablet/.TvUpdateAccessibilityService"));
        Assert.False(ProvisioningPolicy.HasUpdateService("a.b/.Leitor"));
        // Only an explicit allow counts; default means the permission is not granted.
        Assert.True(ProvisioningPolicy.InstallAllowed("REQUEST_INSTALL_PACKAGES: allow; time=+1m2s ago\n"));
        Assert.False(ProvisioningPolicy.InstallAllowed("REQUEST_INSTALL_PACKAGES: default\n"));
    }

    // Um aparelho roteirizado para DisableTvPackages: responde ao que o kit manda pelo adb.
    class Roteiro
    {
        /// <summary>
        /// Teimoso names a package whose disable never takes effect; Religado is removed from
        /// Desativados whenever another package is disabled, so it looks enabled again.
        /// </summary>
        public string Usuario = "0", Sobra = "", Teimoso, Religado;
        public bool SemSentinela, Instalou;
        public HashSet<string> Instalados = new HashSet<string> { ProvisioningPolicy.TvPackages[0], ProvisioningPolicy.TvPackages[1], "com.android.tv.settings" };
        public HashSet<string> Desativados = new HashSet<string>();
        public List<string> Comandos = new List<string>();

        /// <summary>
        /// Answers the current user query, records each disable-user call, and for any other
        /// command lists Desativados when it contains -d and Instalados otherwise, followed by
        /// Sobra and the end marker unless SemSentinela is set.
        /// </summary>
        public string Rodar(string comando, int segundos)
        {
            Comandos.Add(comando);
            if (comando == "shell am get-current-user") return Usuario + "\n";
            // Only user 0 is matched here, so a disable for another user falls through to the
            // listing branch.
            if (comando.StartsWith("shell pm disable-user --user 0 "))
            {
                var pacote = comando.Split(' ').Last();
                if (pacote != Teimoso) Desativados.Add(pacote);
                if (pacote != Religado) Desativados.Remove(Religado);
                return "Package " + pacote + " new state: disabled-user\n";
            }
            var lista = comando.Contains(" -d ") ? Desativados : Instalados;
            return string.Concat(lista.Select(p => "package:" + p + "\n")) + Sobra + (SemSentinela ? "" : "ZALVOTEC_PACKAGES_OK\n");
        }

        /// <summary>
        /// Runs the TV or tablet path with progress ignored and an installer that only records that
        /// it ran and returns Success.
        /// </summary>
        public string Preparar(bool tv) { return ProvisioningPolicy.PrepareAndInstall(tv, Rodar, delegate { }, () => { Instalou = true; return "Success"; }); }
    }

    [Fact]
    public void DesativarAppsDaTvAntesDeInstalar()
    {
        var teimoso = new Roteiro { Teimoso = ProvisioningPolicy.TvPackages[1] };
        var erro = Assert.ThrowsAny<Exception>(() => teimoso.Preparar(true)).Message;
        Assert.Contains(ProvisioningPolicy.TvPackages[1] + ": não desativado.", erro);
        // The installer must not run once a package check fails.
        Assert.False(teimoso.Instalou);

        var religado = new Roteiro { Religado = ProvisioningPolicy.TvPackages[0] };
        Assert.Contains(ProvisioningPolicy.TvPackages[0] + ": voltou a ficar ativo.", Assert.ThrowsAny<Exception>(() => religado.Preparar(true)).Message);
        Assert.False(religado.Instalou);

        var semSentinela = new Roteiro { SemSentinela = true };
        Assert.StartsWith("A consulta dos pacotes ficou incompleta.", Assert.ThrowsAny<Exception>(() => semSentinela.Preparar(true)).Message);
        var sobra = new Roteiro { Sobra = "Error: could not access the Package Manager\n" };
        Assert.Equal("Não consegui conferir os pacotes: Error: could not access the Package Manager", Assert.ThrowsAny<Exception>(() => sobra.Preparar(true)).Message);
        var usuario = new Roteiro { Usuario = "error: closed" };
        Assert.Equal("Não consegui identificar o usuário Android atual.", Assert.ThrowsAny<Exception>(() => usuario.Preparar(true)).Message);
        Assert.False(semSentinela.Instalou || sobra.Instalou || usuario.Instalou);
        // Failures while reading the user or the package list stop the run before any disable-user
        // command is sent.
        Assert.DoesNotContain(semSentinela.Comandos.Concat(sobra.Comandos).Concat(usuario.Comandos), c => c.Contains("disable-user"));

        var tablet = new Roteiro();
        Assert.Equal("Success", tablet.Preparar(false));
        Assert.True(tablet.Instalou);
        // The tablet path sends no adb commands at all and goes straight to the installer.
        Assert.Empty(tablet.Comandos);
    }
}
