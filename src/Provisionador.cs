/*
 * Runs a Windows Forms wizard that walks an operator through preparing an Android tablet or TV box
 * by hand, then provisions it over the bundled adb on a background thread. The profile combo picks
 * one of two step arrays. Desenhar renders the current step into the card, and Avancar moves
 * forward until the last step, where it starts Trabalhar. Trabalhar chooses the device once into
 * serial; every later Rodar call reuses that serial. The worker thread reaches the UI only through
 * Invoke-based helpers. The fields etapa, executando, concluido, serial and endpointConectado link
 * the screens, and Recomecar resets them for the next device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

class Provisionador : Form
{
    /// <summary>
    /// Package name used in shell commands; ADMIN appends the receiver to form the
    /// "package/.AdminReceiver" component passed to dpm set-device-owner.
    /// </summary>
    const string PACOTE = "br.com.soldevan.tablet";
    const string ADMIN = PACOTE + "/.AdminReceiver";
    /// <summary>
    /// Base server is read from the PROVISIONADOR_SERVIDOR environment variable at type
    /// initialization and falls back to the default when it is unset; both URLs below are built at
    /// that moment, so changing the variable after start has no effect.
    /// </summary>
    static readonly string SERVIDOR = Environment.GetEnvironmentVariable("PROVISIONADOR_SERVIDOR") ?? "https://tablet.example";
    static readonly string APK_URL = SERVIDOR + "/Zalvotec-Tablet.apk";
    static readonly string NAVEGADOR_URL = SERVIDOR + "/webview/webview.json";
    /// <summary>
    /// Minimum WebView version, compared with &gt;= against the numeric version that LerNavegador
    /// parses from the device.
    /// </summary>
    const int CHROME_MINIMO = 111;
    /// <summary>
    /// Manual tablet steps; each Etapa supplies the title, summary, detail text, an optional alert
    /// (null leaves the alert label empty) and the forward button label, and the last label is the
    /// one shown when the automated run is started.
    /// </summary>
    static readonly Etapa[] ETAPAS_TABLET = new Etapa[]
    {
        new Etapa("Reset de fábrica",
            "O tablet precisa estar recém-resetado. Se ele saiu da caixa agora e você ainda não configurou nada, pule este passo.",
            "No tablet:\n\nAjustes  >  Gerenciamento geral  >  Restaurar\n  >  Restaurar dados de fábrica  >  Redefinir",
            null, "O tablet está resetado"),

        new Etapa("Comece a configuração",
            "O tablet reinicia e faz as perguntas de primeira configuração. Estas quatro têm resposta certa.",
            "1.  Boas-vindas: deixe Português (Brasil)\n     e toque em Iniciar\n\n2.  Conecte o Wi-Fi normalmente\n\n3.  Configuração fácil com outro aparelho:\n     toque em Configurar manualmente\n\n4.  Para sua análise: marque só o Contrato de\n     Licença e toque em Próximo",
            "Não use a \"Configuração fácil\": ela copia as contas do outro aparelho, e é justamente conta que o Android não pode encontrar aqui.",
            "Cheguei até aqui"),

        new Etapa("Pule as contas",
            "A parte que decide tudo. São cinco telas seguidas.",
            "1.  Conta Google: toque em Pular\n\n2.  Proteger seu tablet: Pular, e depois\n     Ignorar de qualquer maneira\n\n3.  Serviços do Google: toque em Aceitar\n\n4.  Serviços Samsung: deixe as três opções\n     DESMARCADAS e toque em Concordo\n\n5.  Está tudo pronto!: toque em Início",
            "Em \"Serviços Samsung\", o Bloqueador automático bloqueia apps de fora da loja e comandos por cabo USB — ligado, ele impede a instalação. Deixe desmarcado.",
            "Não entrei em nenhuma conta"),

        new Etapa("Liberar o modo desenvolvedor",
            "Fica escondido de propósito. São sete toques no lugar certo.",
            "No tablet:\n\n1.  Ajustes  >  Sobre o tablet\n\n2.  Informações do software\n\n3.  Toque 7 vezes em Número de compilação\n     (o tablet vai contando: \"Você está a 1\n     toque de ser um desenvolvedor\")\n\n4.  Em \"Ativar as configurações de\n     desenvolvimento?\", toque em OK",
            null, "Ativei o modo desenvolvedor"),

        new Etapa("Ligar a Depuração USB",
            "É o que permite este computador conversar com o tablet.",
            "No tablet:\n\n1.  Volte aos Ajustes e role até o fim — agora\n     existe Opções do desenvolvedor\n\n2.  Abra e procure a seção Depuração\n\n3.  Ligue a chave da Depuração USB\n\n4.  Em \"Permitir a depuração USB?\",\n     toque em OK",
            null, "A Depuração USB está ligada"),

        new Etapa("Ligar o cabo",
            "Último passo manual. Depois deste, o resto é automático.",
            "1.  Ligue o tablet neste computador pelo cabo\n     Cabo só de carregar não serve: precisa\n     transmitir dados.\n\n2.  No tablet aparece \"Permitir depuração USB?\"\n     Marque Sempre permitir e toque em Permitir\n\n3.  Se nada aparecer: puxe as notificações e mude\n     o USB para Transferência de arquivos\n\n4.  Se ainda assim não vier: Opções do\n     desenvolvedor > Revogar autorizações de\n     depuração USB, e religue o cabo",
            "Num tablet que já foi ligado neste computador antes de um reset, a autorização antiga trava e o aviso não chega a aparecer. Revogar resolve.",
            "Instalar no aparelho"),
    };

    /// <summary>
    /// TV box steps; the third entry (index 2) is the network step, and Desenhar and ConectarRede
    /// both recognise it by that hard-coded index.
    /// </summary>
    static readonly Etapa[] ETAPAS_TV = new Etapa[]
    {
        new Etapa("Preparar a TV box",
            "Use o perfil TV para vídeos do salão, com controle remoto.",
            "Conecte a TV box à TV e à internet.\n\nPara gerenciamento completo, o Android precisa aceitar um dono do aparelho e não ter contas pessoais.\n\nUma box já gerenciada pela Zalvotec pode ser atualizada sem reset.",
            "Antes de instalar, o kit desativa os apps da lista Zalvotec e a tela inicial do Google, incluindo serviços Google, Cast e apps de mídia. Depois configura as permissões de atualização. Os apps podem ser reativados.",
            "Continuar"),

        new Etapa("Liberar a depuração",
            "Os nomes dos menus variam conforme o fabricante.",
            "Configurações > Sobre > Compilação: pressione OK sete vezes.\n\nAbra Opções do desenvolvedor e habilite a depuração. Na TV box, habilite também depuração pela rede, se houver essa opção.\n\nDeixe o computador e a TV box na mesma rede. Veja o endereço IP em Configurações > Rede. Você vai informá-lo no próximo passo.",
            "Não use cabo USB-A para USB-A sem indicação expressa do fabricante.",
            "A depuração está ligada"),

        new Etapa("Conectar a TV box",
            "Computador e TV box precisam estar na mesma rede.",
            "Informe o IP, clique em Conectar e aceite a autorização na TV.\nDepois, clique em Conectar novamente para conferir.",
            "Sem IP, o kit usa o único aparelho já conectado ao ADB. Se o Android pedir um código de pareamento, faça o pareamento antes e use a porta de conexão.",
            "Instalar na TV box"),
    };

    /// <summary>
    /// Set only by the profile combo; ETAPAS switches arrays on it, so etapa must be reset whenever
    /// it changes or it could index past the shorter TV array.
    /// </summary>
    bool perfilTv;
    Etapa[] ETAPAS { get { return perfilTv ? ETAPAS_TV : ETAPAS_TABLET; } }
    ComboBox perfil;
    /// <summary>
    /// adb device chosen by Trabalhar; while null, commands go out without -s.
    /// </summary>
    string serial;
    Panel painelRede;
    TextBox ipTv;
    Label statusRede;
    BotaoPlano conectarRede;
    /// <summary>
    /// True while the background connect runs; it blocks Voltar, repeated connects and, through the
    /// disabled buttons, installation.
    /// </summary>
    bool conectandoRede;
    /// <summary>
    /// Endpoint last confirmed by ConectarRede; any edit of the IP box clears it, so installation
    /// demands a fresh successful connect for the text now typed.
    /// </summary>
    string endpointConectado;
    /// <summary>
    /// Endpoint required for the current run; null means Trabalhar accepts the single attached
    /// device instead.
    /// </summary>
    string alvoRede;

    /// <summary>
    /// Progress lines shown during the run; the index is the step number passed to EmCurso and
    /// Marcar, and NomePasso renames indexes 3 and 5 for the TV profile.
    /// </summary>
    static readonly string[] NOMES_PASSOS = new string[]
    {
        "Procurar o aparelho",
        "Conferir gerenciamento e contas",
        "Baixar a versão mais recente",
        "Instalar no aparelho",
        "Definir como dono do aparelho",
        "Navegador para ERP e Mesa",
        "Abrir o app no aparelho",
    };

    readonly PrivateFontCollection fontes = new PrivateFontCollection();
    readonly FontFamily familia;
    /// <summary>
    /// adb is expected in an adb folder beside the executable; Trabalhar checks it exists before
    /// running anything.
    /// </summary>
    readonly string adb;

    Label titulo, contador, tituloEtapa, resumoEtapa, detalheEtapa, alertaEtapa;
    Panel trilha, cartao, painelPassos;
    Label[] passos;
    TextBox estado;
    BotaoPlano voltar, avancar;
    /// <summary>
    /// Index into ETAPAS for the manual steps; it stays on the last step during a run, which is
    /// what lets a retry go straight back into the install path.
    /// </summary>
    int etapa = 0;
    /// <summary>
    /// True from MostrarExecucao until Recomecar; it paints the whole track orange and blocks
    /// network connects.
    /// </summary>
    bool executando = false;
    /// <summary>
    /// Set only after a full run; the next Avancar then restarts the wizard instead of running
    /// again.
    /// </summary>
    bool concluido = false;

    Provisionador()
    {
        string fonte = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "fonts", "Inter-Regular.ttf");
        fontes.AddFontFile(fonte);
        // No Mono, a família de uma PrivateFontCollection não pode ser medida; usa a mesma fonte pelo nome, instalada no sistema.
        familia = Type.GetType("Mono.Runtime") == null ? fontes.Families[0] : new FontFamily(fontes.Families[0].Name);
        adb = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "adb", "adb.exe");

        Text = "Provisionar aparelhos — Zalvotec · kit 2026.09.17.3";
        BackColor = Marca.Fundo;
        ClientSize = new Size(560, 648);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font(familia, 9f);

        titulo = new Label
        {
            Text = "Provisionar Zalvotec",
            Font = new Font(familia, 17f, FontStyle.Bold),
            ForeColor = Marca.Texto,
            AutoSize = true,
            Location = new Point(32, 26)
        };
        contador = new Label
        {
            Font = new Font(familia, 9f),
            ForeColor = Marca.Fraco,
            AutoSize = true,
            Location = new Point(34, 60)
        };
        Controls.Add(titulo);
        Controls.Add(contador);

        perfil = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(378, 28),
            Size = new Size(150, 28),
            BackColor = Marca.Cartao,
            ForeColor = Marca.Texto
        };
        perfil.Items.AddRange(new object[] { "Tablet", "TV box" });
        perfil.SelectedIndex = 0;
        // Tablet has six steps and TV three, so the wizard always returns to the first step on a
        // profile change.
        perfil.SelectedIndexChanged += delegate { perfilTv = perfil.SelectedIndex == 1; etapa = 0; Desenhar(); };
        Controls.Add(perfil);

        trilha = new Panel { Location = new Point(32, 88), Size = new Size(496, 5), BackColor = Marca.Fundo };
        trilha.Paint += PintarTrilha;
        Controls.Add(trilha);

        // Card paints a rounded fill and border (radius 16) over its own background; the child
        // labels use the card color so they blend into it.
        cartao = new Panel { Location = new Point(32, 116), Size = new Size(496, 428), BackColor = Marca.Cartao };
        cartao.Paint += delegate(object s, PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = Marca.Arredondado(new Rectangle(0, 0, cartao.Width, cartao.Height), 16))
            using (var pincel = new SolidBrush(Marca.Cartao)) e.Graphics.FillPath(pincel, p);
            using (var p = Marca.Arredondado(new Rectangle(0, 0, cartao.Width, cartao.Height), 16))
            using (var caneta = new Pen(Marca.Borda)) e.Graphics.DrawPath(caneta, p);
        };
        Controls.Add(cartao);

        tituloEtapa = new Label
        {
            Font = new Font(familia, 13f, FontStyle.Bold),
            ForeColor = Marca.Laranja,
            Location = new Point(28, 28),
            Size = new Size(440, 28),
            BackColor = Marca.Cartao
        };
        resumoEtapa = new Label
        {
            Font = new Font(familia, 9.5f),
            ForeColor = Marca.Fraco,
            Location = new Point(28, 60),
            Size = new Size(440, 40),
            BackColor = Marca.Cartao
        };
        detalheEtapa = new Label
        {
            Font = new Font(familia, 10f),
            ForeColor = Marca.Texto,
            Location = new Point(28, 106),
            Size = new Size(440, 244),
            BackColor = Marca.Cartao
        };
        alertaEtapa = new Label
        {
            Font = new Font(familia, 9f),
            ForeColor = Marca.Laranja,
            Location = new Point(28, 356),
            Size = new Size(440, 60),
            BackColor = Marca.Cartao
        };
        cartao.Controls.Add(tituloEtapa);
        cartao.Controls.Add(resumoEtapa);
        cartao.Controls.Add(detalheEtapa);
        cartao.Controls.Add(alertaEtapa);

        // Network panel sits inside the detail area starting at y=184; Desenhar shrinks the detail
        // label to 72 px on that step (106+72=178), so the two do not overlap.
        painelRede = new Panel { Location = new Point(28, 184), Size = new Size(440, 164), BackColor = Marca.Cartao, Visible = false };
        painelRede.Controls.Add(new Label
        {
            Text = "IP da TV box · porta padrão 5555", Location = new Point(0, 0), Size = new Size(440, 24),
            ForeColor = Marca.Texto, Font = new Font(familia, 9.5f)
        });
        var caixaIp = new Panel { Location = new Point(0, 28), Size = new Size(280, 44), BackColor = Marca.Cartao };
        caixaIp.Paint += delegate(object sender, PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = Marca.Arredondado(new Rectangle(0, 0, caixaIp.Width, caixaIp.Height), 12))
            using (var pen = new Pen(Marca.Borda)) e.Graphics.DrawPath(pen, path);
        };
        ipTv = new TextBox
        {
            Location = new Point(12, 12), Size = new Size(256, 24), BorderStyle = BorderStyle.None,
            BackColor = Marca.Cartao, ForeColor = Marca.Texto, Font = new Font(familia, 11f), MaxLength = 21
        };
        // Clearing endpointConectado here is what forces a reconnect whenever the address changes,
        // and the status hint returns to its neutral example.
        ipTv.TextChanged += delegate { endpointConectado = null; statusRede.Text = "Exemplo: 192.168.3.214 ou 192.168.3.214:5555"; statusRede.ForeColor = Marca.Fraco; };
        // Enter acts like the Conectar button; SuppressKeyPress keeps the key from reaching the
        // text box.
        ipTv.KeyDown += delegate(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ConectarRede(); }
        };
        caixaIp.Controls.Add(ipTv);
        painelRede.Controls.Add(caixaIp);
        conectarRede = new BotaoPlano
        {
            Rotulo = "Conectar", Location = new Point(296, 28), Size = new Size(144, 44),
            Font = new Font(familia, 10f, FontStyle.Bold)
        };
        conectarRede.Click += delegate { ConectarRede(); };
        painelRede.Controls.Add(conectarRede);
        statusRede = new Label
        {
            Text = "Exemplo: 192.168.3.214 ou 192.168.3.214:5555",
            Location = new Point(0, 84), Size = new Size(440, 76),
            ForeColor = Marca.Fraco, Font = new Font(familia, 9f)
        };
        painelRede.Controls.Add(statusRede);
        cartao.Controls.Add(painelRede);

        // Progress labels are stacked 30 px apart (label i at y=i*30), so the seventh sits at
        // y=180 inside the 210 px panel.
        painelPassos = new Panel { Location = new Point(28, 112), Size = new Size(440, 210), BackColor = Marca.Cartao, Visible = false };
        passos = new Label[NOMES_PASSOS.Length];
        for (var i = 0; i < NOMES_PASSOS.Length; i++)
        {
            passos[i] = new Label
            {
                Text = "•     " + NOMES_PASSOS[i],
                Font = new Font(familia, 10f),
                ForeColor = Marca.Apagado,
                AutoSize = true,
                Location = new Point(0, i * 30),
                BackColor = Marca.Cartao
            };
            painelPassos.Controls.Add(passos[i]);
        }
        cartao.Controls.Add(painelPassos);

        // Status box written by Dizer during and after the run; read-only with a scroll bar so
        // long adb output stays reachable.
        estado = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font(familia, 9.5f),
            ForeColor = Marca.Fraco,
            Location = new Point(28, 330),
            Size = new Size(440, 90),
            BackColor = Marca.Cartao,
            Visible = false
        };
        cartao.Controls.Add(estado);

        voltar = new BotaoPlano
        {
            Rotulo = "Voltar",
            Font = new Font(familia, 10f),
            CorFundo = Color.Transparent,
            CorTexto = Marca.Fraco,
            CorBorda = Marca.Borda,
            Location = new Point(32, 568),
            Size = new Size(140, 48)
        };
        // Going back is ignored during a network connect; the button is hidden on the first step
        // anyway.
        voltar.Click += delegate { if (!conectandoRede && etapa > 0) { etapa--; Desenhar(); } };
        Controls.Add(voltar);

        avancar = new BotaoPlano
        {
            Font = new Font(familia, 10.5f, FontStyle.Bold),
            Location = new Point(184, 568),
            Size = new Size(344, 48)
        };
        avancar.Click += delegate { Avancar(); };
        Controls.Add(avancar);

        Desenhar();
    }

    /// <summary>
    /// Splits the track into one segment per step with 6 px gaps: for six tablet steps (496-6*5)/6
    /// = 77 px each, placed at i*83; for three TV steps (496-12)/3 = 161. Segments up to the
    /// current step are orange, and all are orange while a run is executing.
    /// </summary>
    void PintarTrilha(object s, PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var total = ETAPAS.Length;
        var folga = 6;
        var largura = (trilha.Width - folga * (total - 1)) / total;
        for (var i = 0; i < total; i++)
        {
            var cor = !executando && i > etapa ? Marca.Borda : Marca.Laranja;
            var trecho = new Rectangle(i * (largura + folga), 0, largura, trilha.Height);
            using (var p = Marca.Arredondado(trecho, 2))
            using (var pincel = new SolidBrush(cor)) e.Graphics.FillPath(pincel, p);
        }
    }

    /// <summary>
    /// Renders ETAPAS[etapa], so etapa must be in range for the active profile. The forward button
    /// is re-enabled and recolored each time because a failed connect or run may have changed it.
    /// On the first step it spans the full 496 px since Voltar is hidden; otherwise it starts at
    /// 184, beside the 140 px Voltar.
    /// </summary>
    void Desenhar()
    {
        var e = ETAPAS[etapa];
        var rede = perfilTv && etapa == 2;
        painelRede.Visible = rede;
        detalheEtapa.Height = rede ? 72 : 244;
        contador.Text = (perfilTv ? "Preparo da TV box · passo " : "Preparo do tablet · passo ") + (etapa + 1) + " de " + ETAPAS.Length;
        tituloEtapa.Text = e.Titulo;
        resumoEtapa.Text = e.Resumo;
        detalheEtapa.Text = e.Detalhe;
        alertaEtapa.Text = e.Alerta == null ? "" : e.Alerta;
        avancar.Rotulo = e.Confirmacao;
        avancar.CorFundo = Marca.Laranja;
        avancar.CorTexto = Color.Black;
        avancar.Habilitar(true);
        voltar.Visible = etapa > 0;
        avancar.Location = new Point(etapa > 0 ? 184 : 32, 568);
        avancar.Size = new Size(etapa > 0 ? 344 : 496, 48);
        trilha.Invalidate();
        avancar.Invalidate();
    }

    /// <summary>
    /// Switches the card from instructions to the progress view: it hides detail and alert, shows
    /// the step list and status box, locks the profile and sets executando so the track repaints
    /// fully orange.
    /// </summary>
    void MostrarExecucao()
    {
        painelRede.Visible = false;
        executando = true;
        perfil.Enabled = false;
        contador.Text = "Instalando no aparelho";
        tituloEtapa.Text = "Agora é comigo";
        resumoEtapa.Text = "Mantenha a conexão com o aparelho até terminar.";
        detalheEtapa.Visible = false;
        alertaEtapa.Visible = false;
        painelPassos.Visible = true;
        estado.Visible = true;
        estado.Text = "";
        voltar.Visible = false;
        avancar.Location = new Point(32, 568);
        avancar.Size = new Size(496, 48);
        trilha.Invalidate();
    }

    /// <summary>
    /// Ignores clicks while the button is inactive, restarts after a completed run, and otherwise
    /// advances one step. Only from the last step does it start the run. For TV with an address
    /// typed, the normalized endpoint must equal the one last confirmed; otherwise alvoRede stays
    /// null and any single device is used.
    /// </summary>
    void Avancar()
    {
        if (!avancar.Ativo) return;
        if (concluido) { Recomecar(); return; }
        if (etapa < ETAPAS.Length - 1) { etapa++; Desenhar(); return; }

        alvoRede = null;
        if (perfilTv && ipTv.Text.Trim().Length > 0)
        {
            try
            {
                alvoRede = ProvisioningPolicy.NetworkEndpoint(ipTv.Text);
                // NetworkEndpoint rejecting the text and a mismatch with the confirmed endpoint
                // both land in the same catch, so either shows its message under the IP box and
                // nothing starts.
                if (endpointConectado != alvoRede) throw new Exception("Clique em Conectar e autorize este computador na TV antes de instalar.");
            }
            catch (Exception erro)
            {
                statusRede.Text = erro.Message;
                statusRede.ForeColor = Marca.Laranja;
                return;
            }
        }
        avancar.Rotulo = "Trabalhando…";
        avancar.Habilitar(false);
        // Labels are rebuilt with the profile-specific names because a previous run may have left
        // check or cross marks on them.
        for (var i = 0; i < passos.Length; i++)
        {
            passos[i].Text = "•     " + NomePasso(i);
            passos[i].ForeColor = Marca.Apagado;
        }
        MostrarExecucao();

        // Background thread keeps the window responsive during adb calls of up to several minutes;
        // IsBackground lets the process exit without waiting for it.
        var thread = new Thread(Trabalhar);
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Works only on the TV network step while idle, and validates the typed address before locking
    /// the UI. The worker runs start-server, connect and devices -l without -s, because serial
    /// belongs to the install run. Each call has a 15 s limit, and a timeout ends up as a "did not
    /// connect" message.
    /// </summary>
    void ConectarRede()
    {
        if (conectandoRede || executando || !perfilTv || etapa != 2) return;
        string endpoint;
        try { endpoint = ProvisioningPolicy.NetworkEndpoint(ipTv.Text); }
        catch (Exception erro)
        {
            statusRede.Text = erro.Message;
            statusRede.ForeColor = Marca.Laranja;
            return;
        }

        conectandoRede = true;
        endpointConectado = null;
        ipTv.Enabled = false;
        perfil.Enabled = false;
        voltar.Habilitar(false);
        avancar.Habilitar(false);
        conectarRede.Habilitar(false);
        statusRede.Text = "Conectando a " + endpoint + "… Aceite a autorização na TV.";
        statusRede.ForeColor = Marca.Fraco;
        var thread = new Thread(delegate()
        {
            string mensagem;
            bool ok = false;
            try
            {
                RodarAdb("start-server", 15, false);
                var retorno = RodarAdb("connect " + endpoint, 15, false);
                // If the endpoint is not listed as a usable device, the adb connect output is
                // appended to the error so the operator sees why.
                try { ProvisioningPolicy.RequireNetworkDevice(RodarAdb("devices -l", 15, false), endpoint); }
                catch (Exception erro) { throw new Exception(erro.Message + "\n" + retorno.Trim()); }
                ok = true;
                mensagem = "Conectada e autorizada: " + endpoint + ". Pode instalar.";
            }
            catch (Exception erro) { mensagem = "Não conectou: " + erro.Message; }
            // Skips the UI update if the form is gone; Invoke can still fail if the handle is
            // destroyed between this check and the call, which the InvalidOperationException catch
            // absorbs.
            if (IsDisposed || Disposing) return;
            try
            {
                Invoke((MethodInvoker)delegate
                {
                    conectandoRede = false;
                    // Only a verified connection records the endpoint that Avancar later compares
                    // against.
                    endpointConectado = ok ? endpoint : null;
                    statusRede.Text = mensagem;
                    statusRede.ForeColor = ok ? Marca.Verde : Marca.Laranja;
                    ipTv.Enabled = true;
                    perfil.Enabled = true;
                    voltar.Habilitar(true);
                    avancar.Habilitar(true);
                    conectarRede.Habilitar(true);
                });
            }
            catch (InvalidOperationException) { }
        });
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// TV runs reuse the same seven slots but relabel step 3 (disable apps and install) and step 5
    /// (accessibility and updates).
    /// </summary>
    string NomePasso(int i)
    {
        if (perfilTv && i == 3) return "Desativar apps e instalar Zalvotec";
        if (perfilTv && i == 5) return "Acessibilidade e atualizações";
        return NOMES_PASSOS[i];
    }

    /// <summary>
    /// Called from the worker thread; Invoke is synchronous, so the worker waits until the UI
    /// thread has applied the mark.
    /// </summary>
    void Marcar(int i, bool ok)
    {
        Invoke((MethodInvoker)delegate
        {
            passos[i].Text = (ok ? "✓     " : "✕     ") + NomePasso(i);
            passos[i].ForeColor = ok ? Marca.Verde : Marca.Vermelho;
        });
    }

    void EmCurso(int i)
    {
        Invoke((MethodInvoker)delegate
        {
            passos[i].Text = "→     " + NomePasso(i);
            passos[i].ForeColor = Marca.Laranja;
        });
    }

    /// <summary>
    /// Replaces the status box text instead of appending to it, so each call shows only the latest
    /// message.
    /// </summary>
    void Dizer(string texto, Color cor)
    {
        Invoke((MethodInvoker)delegate
        {
            estado.Text = texto;
            estado.ForeColor = cor;
        });
    }

    /// <summary>
    /// Failure ending: red message and a retry button. concluido stays false and etapa stays on the
    /// last step, so the next click goes back through Avancar's install path with the same target.
    /// </summary>
    void Terminar(string texto)
    {
        Dizer(texto, Marca.Vermelho);
        Invoke((MethodInvoker)delegate
        {
            avancar.Rotulo = "Tentar de novo";
            avancar.CorFundo = Marca.Laranja;
            avancar.Habilitar(true);
        });
    }

    /// <summary>
    /// Parses the name and digit version from the webviewupdate dump; when the line is absent it
    /// leaves null and 0, which is below the minimum, so AtualizarNavegador goes on to install.
    /// </summary>
    void LerNavegador(out string pacote, out int versao)
    {
        pacote = null; versao = 0;
        var dump = Rodar("shell cmd webviewupdate dump", 30);
        var m = Regex.Match(dump, @"Current WebView package \(name, version\): \(([^,]+), (\d+)");
        if (!m.Success) return;
        pacote = m.Groups[1].Value.Trim();
        versao = int.Parse(m.Groups[2].Value);
    }

    // Instala o navegador do sistema se o aparelho não tiver um suficiente.
    // Devolve null quando está tudo certo; o texto do problema quando não.
    string AtualizarNavegador()
    {
        string atual; int versao;
        LerNavegador(out atual, out versao);
        if (versao >= CHROME_MINIMO) return null;       // já serve

        // Escolhe o navegador pelo processador do aparelho (ex.: arm64-v8a),
        // em vez de um único arquivo para todos.
        var abi = Rodar("shell getprop ro.product.cpu.abi", 15).Trim();
        if (abi.Length == 0) return "Não consegui descobrir a arquitetura do tablet.";

        string manifesto;
        try
        {
            // Forces TLS 1.2 for WebClient; the setting is process-wide and also applies to the
            // later downloads.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            using (var cliente = new System.Net.WebClient())
                manifesto = cliente.DownloadString(NAVEGADOR_URL);
        }
        catch
        {
            // Any failure to fetch the manifest becomes a warning rather than a fatal error;
            // Trabalhar adds it to the attention list.
            return "O navegador do tablet é antigo (Chrome " + versao + "), mas ainda não há navegador publicado no servidor. As telas do sistema podem abrir sem formatação.";
        }

        // The manifest is not parsed as JSON; it is scanned as text for a block like "arm64-v8a":
        // { "webview": "...", "biblioteca": "...", "pacote": "..." }.
        var pedaco = TrechoDoAbi(manifesto, abi);
        if (pedaco == null)
            return "Não há navegador publicado para a arquitetura " + abi + ". O tablet segue com o Chrome " + versao + ".";

        var webview = ValorDe(pedaco, "webview");
        if (webview == null) return "O manifesto do navegador está incompleto para " + abi + ".";

        var biblioteca = ValorDe(pedaco, "biblioteca");
        // The optional library is installed before the WebView APK, and a failure there returns
        // before the WebView is attempted.
        if (biblioteca != null)
        {
            var msg = BaixarEInstalar(biblioteca, "trichrome.apk", "a biblioteca do navegador");
            if (msg != null) return msg;
        }
        var erroApk = BaixarEInstalar(webview, "webview.apk", "o navegador");
        if (erroApk != null) return erroApk;

        var pacoteAlvo = ValorDe(pedaco, "pacote");
        // The package name reaches the device shell only when it contains just letters, digits,
        // underscores and dots.
        if (pacoteAlvo != null && Regex.IsMatch(pacoteAlvo, @"^[A-Za-z0-9_.]+$"))
            Rodar("shell cmd webviewupdate set-webview-implementation " + pacoteAlvo, 60);

        // Reads the provider again, because installing or selecting a package does not by itself
        // prove the device switched to a new enough WebView.
        string depois; int novaVersao;
        LerNavegador(out depois, out novaVersao);
        if (novaVersao < CHROME_MINIMO)
            return "Instalei o navegador, mas o tablet continua no Chrome " + novaVersao + " (" + depois + "). As telas podem abrir sem formatação.";
        return null;
    }

    // Pega o pedaço do JSON que descreve uma arquitetura.
    string TrechoDoAbi(string manifesto, string abi)
    {
        var inicio = manifesto.IndexOf("\"" + abi + "\"", StringComparison.Ordinal);
        if (inicio < 0) return null;
        var abre = manifesto.IndexOf('{', inicio);
        var fecha = abre < 0 ? -1 : manifesto.IndexOf('}', abre);
        return (abre >= 0 && fecha >= 0) ? manifesto.Substring(abre, fecha - abre) : null;
    }

    /// <summary>
    /// Returns the first string value for the key; the key is inserted into the pattern unescaped,
    /// and a missing key or an empty string value both give null because the capture needs at least
    /// one character.
    /// </summary>
    string ValorDe(string bloco, string chave)
    {
        var m = Regex.Match(bloco, "\"" + chave + "\"\\s*:\\s*\"([^\"]+)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Downloads to a fixed temp file name and installs with -r, which keeps existing app data,
    /// allowing up to 600 s. The temp file is deleted whatever the outcome, and success is judged
    /// only by "Success" in the combined output. Returns null on success, else a message.
    /// </summary>
    string BaixarEInstalar(string url, string nomeLocal, string oQueE)
    {
        var arquivo = Path.Combine(Path.GetTempPath(), nomeLocal);
        try
        {
            using (var cliente = new System.Net.WebClient())
                cliente.DownloadFile(url, arquivo);
        }
        catch { return "Não consegui baixar " + oQueE + ". Confira a internet deste computador."; }

        var retorno = Rodar("install -r \"" + arquivo + "\"", 600);
        try { File.Delete(arquivo); } catch { }
        if (!retorno.Contains("Success")) return "Não consegui instalar " + oQueE + ": " + retorno.Trim();
        return null;
    }

    string Rodar(string args, int segundos)
    {
        // Targeted form used by everything after device selection; RodarAdb is called directly
        // only where the command must not carry -s.
        return RodarAdb(args, segundos, true);
    }

    /// <summary>
    /// stdout and stderr are collected into one builder in arrival order; the lock is needed
    /// because the two events can fire on different pool threads at once. A timeout in seconds (for
    /// example 15, giving 15000 ms) kills adb and throws TimeoutException, which callers let
    /// propagate.
    /// </summary>
    string RodarAdb(string args, int segundos, bool usarAlvo)
    {
        using (var p = new Process())
        {
            p.StartInfo.FileName = adb;
            // With a serial, the command becomes -s "serial" followed by the arguments.
            p.StartInfo.Arguments = ((usarAlvo && serial != null) ? "-s \"" + serial + "\" " : "") + args;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;

            var output = new StringBuilder();
            p.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                if (e.Data != null) lock (output) output.AppendLine(e.Data);
            };
            p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                if (e.Data != null) lock (output) output.AppendLine(e.Data);
            };

            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            if (!p.WaitForExit(segundos * 1000))
            {
                try { p.Kill(); } catch { }
                throw new TimeoutException("O aparelho não respondeu a tempo. Confira a conexão antes de tentar novamente.");
            }
            // Drena o que ainda estava no buffer (o OutputDataReceived é assíncrono).
            p.WaitForExit();
            return output.ToString();
        }
    }

    string LerDono()
    {
        // Owner string extracted from the device_policy dump; Trabalhar treats an empty result as
        // no owner.
        return ProvisioningPolicy.DeviceOwner(Rodar("shell dumpsys device_policy", 30));
    }

    /// <summary>
    /// Checks that the installed package declares the update service and install permission, merges
    /// the service into the enabled accessibility list and grants the install appop. It then reads
    /// all three values back and verifies them, returning null only when every check passes.
    /// </summary>
    string PrepararAtualizacaoTv()
    {
        var pacote = Rodar("shell dumpsys package " + PACOTE, 30);
        if (!pacote.Contains("TvUpdateAccessibilityService") || !pacote.Contains("android.permission.REQUEST_INSTALL_PACKAGES"))
            return "O APK instalado ainda não oferece atualização assistida. Atualize o APK e execute o perfil TV box novamente.";

        var atual = Rodar("shell settings --user current get secure enabled_accessibility_services", 15);
        var novo = ProvisioningPolicy.MergeAccessibility(atual);
        // Both settings are written in one device shell line joined by &&, so accessibility is
        // switched on only if the service list was stored; the list is single-quoted for the
        // device shell.
        Rodar("shell \"settings --user current put secure enabled_accessibility_services '" + novo +
            "' && settings --user current put secure accessibility_enabled 1\"", 20);
        Rodar("shell appops set --user current " + PACOTE + " REQUEST_INSTALL_PACKAGES allow", 20);

        var habilitados = Rodar("shell settings --user current get secure enabled_accessibility_services", 15);
        var acessibilidadeLigada = Rodar("shell settings --user current get secure accessibility_enabled", 15).Trim();
        var permissaoInstalar = Rodar("shell appops get --user current " + PACOTE + " REQUEST_INSTALL_PACKAGES", 15);
        if (!ProvisioningPolicy.HasUpdateService(habilitados) || acessibilidadeLigada != "1" ||
            !ProvisioningPolicy.InstallAllowed(permissaoInstalar))
            return "O Android não confirmou todas as permissões. Confira Acessibilidade e Instalar apps desconhecidos para Zalvotec na TV.";
        return null;
    }

    /// <summary>
    /// Runs on the worker thread; steps run in the order of the passos indexes 0 to 6, each
    /// bracketed by EmCurso and Marcar. Hard failures throw or call Terminar and stop the run; soft
    /// problems go into atencao and are reported at the end in orange.
    /// </summary>
    void Trabalhar()
    {
        var atencao = new List<string>();
        try
        {
            // Cleared first so start-server and devices -l run untargeted before a device is
            // chosen.
            serial = null;
            if (!File.Exists(adb))
            {
                Terminar("Não achei o adb ao lado do programa.\nDescompacte o zip inteiro antes de abrir.");
                return;
            }

            EmCurso(0);
            Rodar("start-server", 20);
            var devices = Rodar("devices -l", 20);
            // Without a network target SingleDevice picks from the device list, and with one
            // RequireNetworkDevice insists that endpoint is listed; the result becomes the -s
            // target for every later command.
            serial = alvoRede == null ? ProvisioningPolicy.SingleDevice(devices)
                : ProvisioningPolicy.RequireNetworkDevice(devices, alvoRede);
            var modelo = Rodar("shell getprop ro.product.model", 15).Trim();

            int sdk;
            // An unreadable SDK value is treated like an old one; API 26 corresponds to Android
            // 8.0.
            if (!int.TryParse(Rodar("shell getprop ro.build.version.sdk", 15).Trim(), out sdk) || sdk < 26)
                throw new Exception("Este APK precisa de Android 8 ou superior.");

            // Reads the full list of supported ABIs, so a 64-bit device that also lists
            // armeabi-v7a passes either check.
            var abi = Rodar("shell getprop ro.product.cpu.abilist", 15).Trim();
            if (!abi.Contains("arm64-v8a") && !abi.Contains("armeabi-v7a"))
                throw new Exception("Arquitetura não suportada por este APK. Use aparelho ARM de 32 ou 64 bits.");

            Marcar(0, true);
            EmCurso(1);
            var dono = LerDono();
            var gerenciado = ProvisioningPolicy.IsZalvotecOwner(dono);
            // An existing owner that is not this app aborts the run; if this app is already owner,
            // the eligibility checks and set-device-owner are skipped.
            if (dono.Length > 0 && !gerenciado)
                throw new Exception("O aparelho já é gerenciado por outra aplicação. O kit não remove esse gerenciamento.");

            // Eligible if already managed or if the device announces the device_admin feature; any
            // listed account cancels eligibility with its own warning, and the generic warning is
            // added only when no other reason was recorded.
            var elegivel = gerenciado || Rodar("shell pm list features", 30).Contains("android.software.device_admin");
            if (!gerenciado && Rodar("shell dumpsys account", 30).Contains("Account {"))
            {
                elegivel = false;
                atencao.Add("Há contas configuradas. O app será instalado, mas o gerenciamento não será ativado.");
            }
            if (!elegivel && atencao.Count == 0) atencao.Add("O Android deste aparelho não anuncia suporte ao gerenciamento completo.");
            // A red mark here does not stop the run; the app is still installed, just not made
            // device owner.
            Marcar(1, elegivel);

            EmCurso(2);
            // Fixed temp path, overwritten on each run; a file under 1,000,000 bytes is treated as
            // an incomplete download.
            var apk = Path.Combine(Path.GetTempPath(), "zalvotec-tablet.apk");
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                using (var cliente = new System.Net.WebClient())
                    cliente.DownloadFile(APK_URL, apk);
            }
            catch
            {
                Marcar(2, false);
                Terminar("Não consegui baixar o app.\nConfira a internet deste computador.");
                return;
            }
            if (!File.Exists(apk) || new FileInfo(apk).Length < 1000000)
            {
                Marcar(2, false);
                Terminar("O download veio incompleto. Tente de novo.");
                return;
            }
            Marcar(2, true);

            EmCurso(3);
            string preparoTv = "";
            string instalar;
            try
            {
                // PrepareAndInstall receives the profile, Rodar as its command runner, a callback
                // that keeps the latest preparation message for the final summary and shows it,
                // and an install delegate with a 180 s limit; its return value is the install
                // output.
                instalar = ProvisioningPolicy.PrepareAndInstall(
                    perfilTv,
                    Rodar,
                    delegate(string mensagem) { preparoTv = mensagem; Dizer(mensagem, Marca.Laranja); },
                    delegate() { return Rodar("install -r \"" + apk + "\"", 180); });
            }
            catch (Exception erro)
            {
                Marcar(3, false);
                Terminar("Preparo/instalação interrompido: " + erro.Message +
                    "\nSe algum app já foi desativado, ele continua desativado. Reativação: LEIA-ME.txt.");
                return;
            }
            if (!instalar.Contains("Success"))
            {
                Marcar(3, false);
                Terminar("A instalação falhou. Os dados existentes foram preservados.\n" + instalar.Trim() +
                    (perfilTv ? "\nOs apps da lista continuam desativados. Para reativar, consulte LEIA-ME.txt." : ""));
                return;
            }
            Marcar(3, true);

            EmCurso(4);
            // set-device-owner is tried only when not yet managed and eligible, and the result is
            // confirmed by reading the owner again rather than trusting the command output, which
            // is kept for the warning.
            if (!gerenciado && elegivel)
            {
                var retorno = Rodar("shell dpm set-device-owner " + ADMIN, 60);
                gerenciado = ProvisioningPolicy.IsZalvotecOwner(LerDono());
                if (!gerenciado) atencao.Add("Instalado, mas não gerenciado: " + retorno.Trim());
            }
            Marcar(4, gerenciado);

            EmCurso(5);
            // Step 5 differs by profile: TV configures accessibility and install permissions,
            // tablet checks and updates the WebView. Both return null when all is well. For TV the
            // label is then rewritten with a longer text.
            var recado = perfilTv ? PrepararAtualizacaoTv() : AtualizarNavegador();
            Marcar(5, recado == null);
            if (recado != null) atencao.Add(recado);
            if (perfilTv) Invoke((MethodInvoker)delegate { passos[5].Text = (recado == null ? "✓     " : "✕     ") + "Acessibilidade e instalação de atualizações"; });

            EmCurso(6);
            var abriu = Rodar("shell am start -n " + PACOTE + "/.SetupActivity", 30);
            // Any "Error" in the am start output, in any case, counts as not opened; this only
            // adds a warning and changes the instruction shown.
            var abriuBem = abriu.IndexOf("Error", StringComparison.OrdinalIgnoreCase) < 0;
            Marcar(6, abriuBem);
            var instrucao = abriuBem
                ? (perfilTv
                    ? "Escolha TV e vincule o código no ERP.\n" + (recado == null ? "Permissões de atualização configuradas; valide uma atualização neste aparelho." : "Atualização assistida precisa de atenção.")
                    : "Escolha ERP, Mesa ou TV no aparelho.")
                : "Pode desconectar o cabo. Abra o app no tablet uma vez e escolha o modo.";
            if (!abriuBem) atencao.Add("Não foi possível abrir o APK automaticamente.");

            // Final summary: model and management status, the instruction, the TV preparation
            // message and any warnings. It turns green only when the device is managed and there
            // are no warnings.
            var status = gerenciado ? " gerenciado." : " instalado, sem gerenciamento.";
            Dizer(modelo + status + "\n" + instrucao + (perfilTv ? "\n" + preparoTv : "") +
                (atencao.Count == 0 ? "" : "\n" + string.Join("\n", atencao.ToArray())),
                gerenciado && atencao.Count == 0 ? Marca.Verde : Marca.Laranja);
            Invoke((MethodInvoker)delegate
            {
                // concluido makes the next Avancar call Recomecar instead of starting another run.
                concluido = true;
                avancar.Rotulo = "Provisionar outro aparelho";
                avancar.CorFundo = Marca.Verde;
                avancar.CorTexto = Color.Black;
                avancar.Habilitar(true);
            });
        }
        catch (Exception erro)
        {
            Terminar("Erro inesperado: " + erro.Message);
        }
    }

    /// <summary>
    /// Clears run and connection state and restores the instruction view at the first step;
    /// emptying the IP box also resets the network status hint through its TextChanged handler when
    /// it held text.
    /// </summary>
    void Recomecar()
    {
        executando = false;
        serial = null;
        endpointConectado = null;
        alvoRede = null;
        ipTv.Text = "";
        perfil.Enabled = true;
        concluido = false;
        etapa = 0;
        painelPassos.Visible = false;
        estado.Visible = false;
        detalheEtapa.Visible = true;
        alertaEtapa.Visible = true;
        Desenhar();
    }

    /// <summary>
    /// Windows Forms requires a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Provisionador());
    }
}
