/*
 * Defines a dark color palette and a rounded-rectangle path helper, which BotaoPlano uses to paint
 * itself as a flat button. BotaoPlano fills that path with its own color, a lightened color on
 * hover or gray when disabled, then adds an optional border and centered text. Etapa holds five
 * text fields assigned once by its constructor.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

static class Marca
{
    public static readonly Color Fundo    = ColorTranslator.FromHtml("#0A0A0A");
    public static readonly Color Cartao   = ColorTranslator.FromHtml("#161618");
    public static readonly Color Borda    = ColorTranslator.FromHtml("#2A2A2E");
    public static readonly Color Laranja  = ColorTranslator.FromHtml("#F97316");
    public static readonly Color Verde    = ColorTranslator.FromHtml("#22C55E");
    public static readonly Color Vermelho = ColorTranslator.FromHtml("#EF4444");
    public static readonly Color Texto    = ColorTranslator.FromHtml("#FAFAFA");
    public static readonly Color Fraco    = ColorTranslator.FromHtml("#A1A1AA");
    public static readonly Color Apagado  = ColorTranslator.FromHtml("#52525B");

    // Retangulo com cantos arredondados (GraphicsPath).
    public static GraphicsPath Arredondado(Rectangle r, int raio)
    {
        GraphicsPath p = new GraphicsPath();
        // d is the corner diameter, since each arc is drawn in a d×d square; the -1 keeps right
        // and bottom arcs inside the last pixel. For a 100×40 rectangle with raio 12, d is 24 and
        // the right arcs start at x 75. If d exceeds the width or height, the arcs overlap.
        int d = raio * 2;
        p.AddArc(r.X, r.Y, d, d, 180, 90);
        p.AddArc(r.Right - d - 1, r.Y, d, d, 270, 90);
        p.AddArc(r.Right - d - 1, r.Bottom - d - 1, d, d, 0, 90);
        p.AddArc(r.X, r.Bottom - d - 1, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }
}

// Botao em estilo marca: laranja com texto preto, ou fantasma.
class BotaoPlano : Panel
{
    public string Rotulo = "";
    public Color CorFundo = Marca.Laranja;
    public Color CorTexto = Color.Black;
    public Color CorBorda = Color.Empty;
    public bool Ativo = true;
    /// <summary>
    /// Hover flag set by the MouseEnter and MouseLeave handlers and read only in OnPaint.
    /// </summary>
    bool sobre;

    public BotaoPlano()
    {
        // ResizeRedraw is needed because the path is rebuilt from Width and Height on each paint.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Marca.Fundo;
        Cursor = Cursors.Hand;
        MouseEnter += delegate { sobre = true;  Invalidate(); };
        MouseLeave += delegate { sobre = false; Invalidate(); };
    }

    /// <summary>
    /// Use this rather than setting Ativo directly, since the field alone neither updates the
    /// cursor nor repaints.
    /// </summary>
    public void Habilitar(bool sim)
    {
        Ativo = sim;
        Cursor = sim ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle r = new Rectangle(0, 0, Width, Height);
        using (GraphicsPath p = Marca.Arredondado(r, 12))
        {
            Color fundo = CorFundo;
            // Disabled takes precedence over hover.
            if (!Ativo) fundo = Marca.Borda;
            else if (sobre && CorFundo != Color.Transparent) fundo = ControlPaint.Light(CorFundo, 0.12f);
            // A Transparent CorFundo skips the fill, hovered or not, which gives the ghost style
            // drawn by the border alone.
            if (fundo != Color.Transparent)
                using (SolidBrush b = new SolidBrush(fundo)) e.Graphics.FillPath(b, p);
            // Color.Empty means no border; when there is one, it is drawn after the fill so it
            // stays on top.
            if (CorBorda != Color.Empty)
                using (Pen pen = new Pen(CorBorda)) e.Graphics.DrawPath(pen, p);
        }
        TextRenderer.DrawText(e.Graphics, Rotulo, Font, r,
            Ativo ? CorTexto : Marca.Apagado,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>
/// Plain holder of public, mutable strings, assigned by the constructor in parameter order.
/// </summary>
class Etapa
{
    public string Titulo;
    public string Resumo;
    public string Detalhe;
    public string Alerta;
    public string Confirmacao;

    public Etapa(string titulo, string resumo, string detalhe, string alerta, string confirmacao)
    {
        Titulo = titulo; Resumo = resumo; Detalhe = detalhe;
        Alerta = alerta; Confirmacao = confirmacao;
    }
}
