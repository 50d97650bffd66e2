using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A janela real do kit, criada e clicada como uma pessoa faria.
sealed class Janela : IDisposable
{
    const BindingFlags Privado = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    public static readonly Type Tipo = Type.GetType("Provisionador, Provisionador", true);
    public readonly Form Form;

    // O servidor de download de mentira (stubs/servidor), um para toda a execução dos testes.
    static Janela()
    {
        var servidor = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Aparelho.Raiz(), "stubs", "servidor", "servidor.py") + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        servidor.ErrorDataReceived += delegate { };
        servidor.BeginErrorReadLine();
        Environment.SetEnvironmentVariable("PROVISIONADOR_SERVIDOR", servidor.StandardOutput.ReadLine());
        AppDomain.CurrentDomain.ProcessExit += delegate { servidor.Kill(); };
    }

    public Janela()
    {
        Form = (Form)Activator.CreateInstance(Tipo, true);
        Form.Show();
        Application.DoEvents();
    }

    public static object Estatico(string nome) { return Tipo.GetField(nome, Privado).GetValue(null); }
    public T Campo<T>(string nome) { return (T)Tipo.GetField(nome, Privado).GetValue(Form); }
    public string Texto(string controle) { return Campo<Control>(controle).Text; }
    public string Rotulo(string botao) { var b = Campo<Control>(botao); return (string)b.GetType().GetField("Rotulo").GetValue(b); }

    public void Clicar(string botao)
    {
        typeof(Control).GetMethod("OnClick", Privado).Invoke(Campo<Control>(botao), new object[] { EventArgs.Empty });
        Application.DoEvents();
    }

    // Avança pelo guia até o último passo do perfil escolhido.
    public void UltimoPasso()
    {
        var total = ((Array)Tipo.GetProperty("ETAPAS", Privado).GetValue(Form)).Length;
        while (Campo<int>("etapa") < total - 1) Clicar("avancar");
    }

    // Digita o IP da TV box, clica em Conectar e espera a conexão terminar.
    public void Conectar(string ip)
    {
        Campo<TextBox>("ipTv").Text = ip;
        Clicar("conectarRede");
        Esperar(() => !Campo<bool>("conectandoRede"));
    }

    // Clica no botão do último passo e espera o trabalho terminar (com sucesso ou não).
    public void Instalar()
    {
        Clicar("avancar");
        Esperar(() => Rotulo("avancar") != "Trabalhando…");
    }

    // Bombeia a fila de mensagens até a condição valer (o trabalho corre noutra thread e volta por Invoke).
    public void Esperar(Func<bool> pronto, int segundos = 60)
    {
        var relogio = Stopwatch.StartNew();
        while (!pronto())
        {
            if (relogio.Elapsed.TotalSeconds > segundos) throw new TimeoutException("A janela não chegou ao estado esperado: " + Texto("estado"));
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
    }

    public void Dispose() { Form.Dispose(); }
}

// Uma cópia nova de um modelo de aparelho do stand-in do adb (stubs/adb/), apontada por ADB_APARELHO.
static class Aparelho
{
    public static string Raiz()
    {
        var pasta = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(pasta, "stubs"))) pasta = Path.GetDirectoryName(pasta.TrimEnd('/'));
        return pasta;
    }

    public static string Novo(string modelo)
    {
        var origem = Path.Combine(Raiz(), "stubs", "adb", modelo);
        var destino = Path.Combine(Path.GetTempPath(), "aparelho-" + Guid.NewGuid().ToString("N"));
        foreach (var arquivo in Directory.GetFiles(origem, "*", SearchOption.AllDirectories))
        {
            var copia = destino + arquivo.Substring(origem.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copia));
            File.Copy(arquivo, copia);
        }
        Environment.SetEnvironmentVariable("ADB_APARELHO", destino);
        return destino;
    }
}
