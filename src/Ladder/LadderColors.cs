using Avalonia.Media;

namespace CyraVan.App.Ladder;

/// Todas as cores da ladder. A ladder e desenhada a codigo (Visual.Render),
/// por isso tem de ser com estas cores e nao com recursos do XAML.
///
/// Ha tres esquemas: "Teal", "Classic" (azul e rosa) e "Dark", que parte do Teal.
/// Cada um devolve uma instancia nova, de modo que mudar um nao estraga o outro.
public sealed class LadderColors
{
    /// <summary>
    /// These are public fields, not properties, because Get and Set find them with GetField.
    /// Turning one into a property would make Get return Magenta and Set ignore it for that name.
    /// </summary>
    public Color Back, Lay;
    public Color BackEmpty, LayEmpty;       // fundo onde nao ha profundidade de mercado
    public Color MyBack, MyLay;             // as apostas proprias
    public Color Ltp, Odd, Volume;
    public Color CellText;                  // texto dentro das celulas
    public Color BackText, LayText;         // texto das profundidades do mercado
    public Color LtpText, OddText, VolumeText;
    public Color MyBackText, MyLayText;
    public Color Win, Lose;                 // lucro e perda
    public Color GridBg, GridLine;
    public Color HeaderBg, HeaderText;
    public Color WindowBg, TitleText;       // a ladder e as janelas que se abrem por cima
    public Color RunnerBg, RunnerText, RunnerBorder;
    public Color PanelBg;                   // apostas, graficos e historial
    public Color WhatIfBg, WhatIfEven;      // os numeros "e se" a passar por cima da ladder
    public Color Field, FieldText, FieldBorder;
    public Color Pill, PillText;            // o P/L
    public Color Active;                    // o botao ligado
    public Color Flash, FlashText;          // as odds recem-casadas
    public Color Queue, QueueText;          // a fila a tua frente
    /// <summary>
    /// Some presets give these an alpha byte first. For example, "#6E5A96D2" has alpha 0x6E = 110
    /// of 255, about 43%, over 5A96D2.
    /// </summary>
    public Color BackDepth, LayDepth;       // a barra da profundidade do mercado
    // Os presets do stake e os tipos L, P e M.
    public Color StakeS, StakeL, StakeP, StakeM;
    public Color PresetText, PresetTextSelected;  // o texto dos presets, normal e quando esta activado
    public Color CashoutWin, CashoutLose, CashoutEven;   // o cash out: ganho, perda, a zero
    public Color Suspended, Closed;                       // a camada por cima do runner
    public Color ChartDown, ChartUp;                      // a coluna central do grafico: odd a descer e a subir

    // O grafico, que e branco mesmo estando a ladder escura.
    public Color GraphBg, GraphLine, GraphVolume, GraphGrid, GraphText;
    public Color GraphAxisText, GraphSpanBg, GraphSpanText, GraphSpanOn, GraphSpanOnText;
    public Color GraphCursor, GraphTipBg, GraphTipText;

    /// <summary>
    /// Color.Parse throws on a malformed string, so a typo in a preset fails every time that preset
    /// is built.
    /// </summary>
    static Color C(string hex) => Color.Parse(hex);

    /// <summary>
    /// Each call builds a new instance, so Set or ArbplayFrame on one result never reaches another.
    /// </summary>
    public static LadderColors Teal() => new()
    {
        Back = C("#418080"), Lay = C("#FFBBDD"),
        BackEmpty = C("#D6EAEA"), LayEmpty = C("#E4C0D1"),
        MyBack = C("#2779D2"), MyLay = C("#D23C6E"),
        Ltp = C("#FFFFFF"), Odd = C("#C0C0C0"), Volume = C("#91C4A2"),
        CellText = C("#000000"), BackText = C("#FFFFFF"), LayText = C("#000000"), LtpText = C("#000000"),
        OddText = C("#000000"), VolumeText = C("#000000"), MyBackText = C("#FFFFFF"), MyLayText = C("#FFFFFF"),
        Win = C("#008C00"), Lose = C("#C80000"),
        GridBg = C("#FFFFFF"), GridLine = C("#0B0B0B"),
        HeaderBg = C("#12161C"), HeaderText = C("#B8BFC8"),
        WindowBg = C("#0B0B0B"),                            // toda a zona de trabalho
        TitleText = C("#FFFFFF"),
        RunnerBg = C("#0B0B0B"), RunnerText = C("#FFFFFF"), RunnerBorder = C("#181B1F"),
        PanelBg = C("#0B0B0B"), WhatIfBg = C("#0B0B0B"), WhatIfEven = C("#FFFFFF"),
        Field = C("#1F252E"), FieldText = C("#E6EDF3"), FieldBorder = C("#242A34"),

        Pill = C("#465A73"),
        PillText = C("#FFFFFF"),
        Active = C("#F2A048"),                               // laranja

        ChartDown = C("#00D4AA"),
        ChartUp = C("#FF4D6A"),

    GraphBg = C("#FFFFFF"), GraphLine = C("#2779D2"), GraphVolume = C("#78BE82"),
        GraphGrid = C("#E1E1E1"), GraphText = C("#5A5A5A"), GraphAxisText = C("#5A5A5A"),
        GraphSpanBg = C("#FFFFFF"), GraphSpanText = C("#5A5A5A"),
        GraphSpanOn = C("#F2A048"), GraphSpanOnText = C("#FFFFFF"),
        GraphCursor = C("#5A5A5A5A"),
        GraphTipBg = C("#14181E"), GraphTipText = C("#E6EDF3"),

        Flash = C("#FFEE96"), FlashText = C("#000000"),
        Queue = C("#FFB02E"), QueueText = C("#000000"),
        BackDepth = C("#6E5A96D2"), LayDepth = C("#6ED27896"),

        CashoutWin = C("#1E823C"), CashoutLose = C("#AA3232"), CashoutEven = C("#465A73"),
        Suspended = C("#55F59E0B"), Closed = C("#4DE8234A"),

        StakeS = C("#408080"),
        StakeL = C("#FFC896"),
        StakeP = C("#B4E6B4"),
        StakeM = C("#D2C3F5"),
        PresetText = C("#000000"),
        PresetTextSelected = C("#F5F5F5"),
    };

    /// <summary>
    /// Classic is written out in full rather than derived from Teal. A field left out here stays
    /// default(Color), which is transparent black.
    /// </summary>
    public static LadderColors Classic() => new()
    {
        Back = C("#A6D8FF"), Lay = C("#F7B9C7"),
        BackEmpty = C("#E8F0F8"), LayEmpty = C("#F8ECF0"),
        MyBack = C("#2878D2"), MyLay = C("#D23C6E"),
        Ltp = C("#FFDC82"),                                 // ouro
        Odd = C("#EEEEEE"), Volume = C("#78BE82"),          // o volume a verde claro
        CellText = C("#000000"), BackText = C("#000000"), LayText = C("#000000"), LtpText = C("#000000"),
        OddText = C("#000000"), VolumeText = C("#000000"), MyBackText = C("#FFFFFF"), MyLayText = C("#FFFFFF"),
        Win = C("#008C00"), Lose = C("#C80000"),

        // O back e rgb(166,216,255) e o lay rgb(247,185,199), a grelha
        // esta em branco sobre #C8C8C8 e o cabecalho e o #EBEBEB.
        GridBg = C("#FFFFFF"), GridLine = C("#C8C8C8"),
        HeaderBg = C("#EBEBEB"), HeaderText = C("#000000"),
        // O que esta a volta da grelha: a janela, o runner, os paineis e o «e se».
        WindowBg = C("#2D3E54"),
        TitleText = C("#FFFFFF"),
        RunnerBg = C("#2D3E54"), RunnerText = C("#FFFFFF"), RunnerBorder = C("#3E5270"),
        PanelBg = C("#2D3E54"), WhatIfBg = C("#2D3E54"), WhatIfEven = C("#FFFFFF"),

        Field = C("#1F252E"), FieldText = C("#E6EDF3"), FieldBorder = C("#2A313C"),
        Pill = C("#465A73"), PillText = C("#FFFFFF"),
        Active = C("#F2A048"),

        ChartDown = C("#00D4AA"),
        ChartUp = C("#FF4D6A"),

        GraphBg = C("#FFFFFF"),                             // o grafico a branco, como o papel
        GraphLine = C("#2779D2"),
        GraphVolume = C("#78BE82"),
        GraphGrid = C("#E1E1E1"),
        GraphText = C("#5A5A5A"),
        GraphAxisText = C("#5A5A5A"),                       // as horas e os precos
        GraphSpanBg = C("#FFFFFF"), GraphSpanText = C("#5A5A5A"),
        GraphSpanOn = C("#F2A048"),                         // o intervalo escolhido: laranja a branco
        GraphSpanOnText = C("#FFFFFF"),
        GraphCursor = C("#5A5A5A5A"), GraphTipBg = C("#14181E"), GraphTipText = C("#E6EDF3"),

        Flash = C("#FFEE96"), FlashText = C("#000000"),
        Queue = C("#FFB02E"), QueueText = C("#000000"),
        BackDepth = C("#6E5A96D2"), LayDepth = C("#6ED27896"),
        // O cash out: verde, vermelho e cinzento.
        CashoutWin = C("#1E823C"), CashoutLose = C("#AA3232"), CashoutEven = C("#465A73"),
        Suspended = C("#55F59E0B"), Closed = C("#4DE8234A"),

        StakeS = C("#96C3F0"),
        StakeL = C("#FFC896"), StakeP = C("#B4E6B4"), StakeM = C("#D2C3F5"),
        PresetText = C("#000000"), PresetTextSelected = C("#F5F5F5"),
    };

    /// <summary>
    /// Starts from Teal, so any field not reassigned below keeps its Teal value. That includes
    /// Field, Pill, Active, Queue and the graph tip colours.
    /// </summary>
    public static LadderColors Dark()
    {
        // A ladder Teal com o fundo escuro e as odds a azul-escuro e a rosa-escuro.
        var c = Teal();
        c.WindowBg = C("#12161C");
        c.RunnerBg = C("#12161C");
        c.RunnerBorder = C("#2A313C");
        c.GridBg = C("#1A1F27");
        c.WhatIfBg = C("#1A1F27");              // como a grelha
        c.PanelBg = C("#1A1F27");
        c.GridLine = C("#2A313C");
        c.HeaderBg = C("#12161C");
        c.HeaderText = C("#B8BFC8");
        // One chained assignment gives the same light text colour to seven fields. VolumeText is
        // set to it again further down.
        c.TitleText = c.RunnerText = c.CellText = c.BackText = c.LayText = c.OddText = c.VolumeText = C("#E6EDF3");
        c.Back = C("#2E6FB8");                  // azul-escuro
        // Alpha 0x60 = 96 of 255, about 38%, so this colour is translucent.
        c.BackEmpty = C("#60214977");
        c.Lay = C("#C84E88");                   // rosa-escuro
        c.LayEmpty = C("#607E3659");
        c.MyBack = C("#4F9BE8"); c.MyLay = C("#E06FA6");
        c.MyBackText = c.MyLayText = C("#12161C");
        c.Odd = C("#1F252E");
        c.Ltp = C("#FFC432");                   // o LTP a dourado
        c.LtpText = C("#12161C");
        c.Volume = C("#3A6B4A");
        c.VolumeText = C("#E6EDF3");
        c.PresetText = C("#E6EDF3");                        // fundos dos presets escuros no tema escuro
        c.PresetTextSelected = C("#FFC432");                // e o activo destaca a dourado, como o LTP
        c.Win = C("#4CC06A"); c.Lose = C("#E75B5B");
        c.WhatIfEven = C("#8A939E");
        c.Flash = C("#FFC432");                 // "Just matched" a dourado
        c.FlashText = C("#12161C");
        c.BackDepth = C("#782E6FB8");
        c.LayDepth = C("#78C84E88");
        c.CashoutEven = C("#2A313C");
        c.Suspended = C("#40F59E0B");
        c.Closed = C("#40FF4D6A");
        c.GraphBg = C("#1A1F27");               // o grafico tambem escuro
        c.GraphLine = C("#4F9BE8");
        c.GraphVolume = C("#3A6B4A");
        c.GraphGrid = C("#2A313C");
        c.GraphText = C("#8A939E");
        c.GraphAxisText = C("#8A939E");
        c.GraphSpanBg = C("#1A1F27"); c.GraphSpanText = C("#8A939E");
        c.GraphCursor = C("#5A8A939E");
        c.StakeS = C("#2E6FB8"); c.StakeL = C("#B86E2E"); c.StakeP = C("#3A6B4A"); c.StakeM = C("#6E4AB8");
        return c;
    }

    /// Por cima do esquema escolhido, pinta a moldura (janela, runner, paineis, «e se»,
    /// cabecalhos e campos) a azul-escuro e destaca o botao ligado e o intervalo a verde.
    /// A grelha da ladder nao muda.
    public void ArbplayFrame()
    {
        // It overwrites only the fields set here, so a second call gives the same result. The grid
        // cells (Back, Lay, GridBg) keep the preset's colours.
        WindowBg = RunnerBg = PanelBg = WhatIfBg = C("#00053C");
        HeaderBg = C("#060B49");
        HeaderText = C("#B9BEE3");
        // Um tracinho mais claro que o fundo.
        RunnerBorder = C("#1A226B");
        // Grid lines take the frame colour, the same value as the window background.
        GridLine = C("#00053C");
        Field = C("#0B1153");
        FieldText = C("#F2F4FF");
        FieldBorder = C("#1E2670");
        Pill = C("#1E2670");
        CashoutEven = C("#1E2670");
        Active = C("#00FF78");                  // o verde destaca o botao ligado
        GraphSpanOn = C("#00FF78");
        GraphSpanOnText = C("#00053C");
        TitleText = RunnerText = C("#FFFFFF");
        GraphTipBg = C("#060B49");
    }

    /// <summary>
    /// Looks up a public field by its exact, case-sensitive name. An unknown name, or a field that
    /// doesn't hold a Color, gives Magenta, so the mistake shows on screen instead of throwing.
    /// </summary>
    public Color Get(string name) =>
        typeof(LadderColors).GetField(name)?.GetValue(this) is Color c ? c : Colors.Magenta;

    public void Set(string name, string hex)
    {
        var f = typeof(LadderColors).GetField(name);
        // An unknown name or blank text is ignored without error, and the field keeps its previous
        // colour.
        if (f == null || string.IsNullOrWhiteSpace(hex)) return;
        // Text that TryParse rejects is also ignored. An 8-digit value is read as #AARRGGBB, alpha
        // first.
        if (Color.TryParse(hex, out var c)) f.SetValue(this, c);
    }

    // A ladder so pinta cores solidas, sem alpha. Uma cor com alpha mistura-se aqui
    // com a cor de baixo, para nao deixar aparecer o fundo por tras dela.
    public static Color Over(Color top, Color under)
    {
        // Only a fully opaque colour passes through unchanged. Every other alpha is blended, and
        // alpha 0 gives back under.
        if (top.A == 255) return top;
        // t is the weight of the top colour, from 0 up to just under 1.
        double t = top.A / 255.0;
        // Linear mix from under towards top, and the byte cast truncates. For example, #80FFFFFF
        // over black gives t = 128/255 ≈ 0.502, so each channel is 0 + 255 × 0.502 = 128.
        byte mix(byte a, byte b) => (byte)(a + (b - a) * t);
        // The result is always opaque: the alpha of under is ignored and FromRgb sets 255.
        return Color.FromRgb(mix(under.R, top.R), mix(under.G, top.G), mix(under.B, top.B));
    }

    /// As cores que o utilizador troca, com o nome do campo e o texto em portugues,
    /// espanhol, ingles e servio.
    public static readonly (string name, string pt, string es, string en, string sr)[] Editable =
    {
        ("Back", "Back", "Back", "Back", "Back"),
        ("Lay", "Lay", "Lay", "Lay", "Lay"),
        ("BackEmpty", "Back (vazio)", "Back (vacío)", "Back (empty)", "Back (prazno)"),
        ("LayEmpty", "Lay (vazio)", "Lay (vacío)", "Lay (empty)", "Lay (prazno)"),
        ("MyBack", "Meus backs", "Mis backs", "My backs", "Moji backovi"),
        ("MyLay", "Meus lays", "Mis lays", "My lays", "Moji lejevi"),
        ("Ltp", "Último negociado", "Último negociado", "Last traded", "Poslednja trgovina"),
        ("Odd", "Coluna Odd", "Columna Cuota", "Odds column", "Kolona kvote"),
        ("Volume", "Volume", "Volumen", "Volume", "Promet"),
        ("CellText", "Texto das células", "Texto de las celdas", "Cell text", "Tekst ćelija"),
        ("BackText", "Texto do Back", "Texto del Back", "Back text", "Tekst Back"),
        ("LayText", "Texto do Lay", "Texto del Lay", "Lay text", "Tekst Lay"),
        ("MyBackText", "Texto dos meus backs", "Texto de mis backs", "My backs text", "Tekst mojih backova"),
        ("MyLayText", "Texto dos meus lays", "Texto de mis lays", "My lays text", "Tekst mojih lejeva"),
        ("OddText", "Texto da coluna Odd", "Texto de la columna Cuota", "Odds text", "Tekst kvota"),
        ("LtpText", "Texto do último negociado", "Texto del último negociado", "Last traded text", "Tekst poslednje trgovine"),
        ("VolumeText", "Texto do volume", "Texto del volumen", "Volume text", "Tekst prometa"),
        ("FlashText", "Texto de “acabou de casar”", "Texto de “acaba de casar”", "Just matched text", "Tekst “upravo upareno”"),
        ("Win", "Lucro", "Beneficio", "Profit", "Dobitak"),
        ("Lose", "Perda", "Pérdida", "Loss", "Gubitak"),
        ("GridBg", "Fundo da grelha", "Fondo de la rejilla", "Grid background", "Pozadina mreže"),
        ("GridLine", "Linhas da grelha", "Líneas de la rejilla", "Grid lines", "Linije mreže"),
        ("HeaderBg", "Fundo dos cabeçalhos", "Fondo de cabeceras", "Header background", "Pozadina zaglavlja"),
        ("HeaderText", "Texto dos cabeçalhos", "Texto de cabeceras", "Header text", "Tekst zaglavlja"),
        ("WindowBg", "Fundo da janela", "Fondo de la ventana", "Window background", "Pozadina prozora"),
        ("RunnerBg", "Fundo do runner", "Fondo del runner", "Runner background", "Pozadina učesnika"),
        ("WhatIfBg", "Bloco da stake e «e se»: fundo", "Bloque del stake y «y si»: fondo", "Stake and what-if block: background", "Blok uloga i «šta ako»: pozadina"),
        ("WhatIfEven", "Bloco «e se»: a zero e seta", "Bloque «y si»: a cero y flecha", "What-if block: even and arrow", "Blok «šta ako»: nula i strelica"),
        ("StakeS", "Presets e botão S", "Presets y botón S", "Presets and S button", "Prečice i dugme S"),
        ("StakeL", "Tipo L", "Tipo L", "Type L", "Tip L"),
        ("StakeP", "Tipo P", "Tipo P", "Type P", "Tip P"),
        ("StakeM", "Tipo M", "Tipo M", "Type M", "Tip M"),
        ("Pill", "Pílula do P/L", "Píldora del P/L", "P/L pill", "P/L oznaka"),
        ("Active", "Botão ligado", "Botón activo", "Button on", "Uključeno dugme"),
        ("Flash", "Acabou de casar", "Acaba de casar", "Just matched", "Upravo upareno"),
        ("Queue", "Fila à tua frente", "Cola delante de ti", "Queue ahead of you", "Red ispred vas"),
        ("BackDepth", "Barra de profundidade back", "Barra de profundidad back", "Back depth bar", "Traka dubine back"),
        ("LayDepth", "Barra de profundidade lay", "Barra de profundidad lay", "Lay depth bar", "Traka dubine lay"),
        ("CashoutWin", "Cash out positivo", "Cash out positivo", "Cash out positive", "Cash out pozitivan"),
        ("CashoutLose", "Cash out negativo", "Cash out negativo", "Cash out negative", "Cash out negativan"),
        ("CashoutEven", "Cash out a zero", "Cash out a cero", "Cash out even", "Cash out nula"),
        ("Suspended", "Camada de suspenso", "Capa de suspendido", "Suspended overlay", "Sloj suspendovano"),
        ("Closed", "Camada de fechado", "Capa de cerrado", "Closed overlay", "Sloj zatvoreno"),
        ("ChartDown", "Coluna gráfico: odd a descer", "Columna gráfico: cuota bajando", "Chart column: odds falling", "Grafikon: kvota pada"),
        ("ChartUp", "Coluna gráfico: odd a subir", "Columna gráfico: cuota subiendo", "Chart column: odds rising", "Grafikon: kvota raste"),
    };

    /// As cores do gráfico, à parte das da ladder.
    public static readonly (string name, string pt, string es, string en, string sr)[] EditableGraph =
    {
        ("GraphBg", "Fundo", "Fondo", "Background", "Pozadina"),
        ("GraphLine", "Linha das odds", "Línea de cuotas", "Odds line", "Linija kvota"),
        ("GraphVolume", "Barras de volume", "Barras de volumen", "Volume bars", "Trake prometa"),
        ("GraphGrid", "Linhas da grelha", "Líneas de la rejilla", "Grid lines", "Linije mreže"),
        ("GraphAxisText", "Texto dos eixos", "Texto de los ejes", "Axis text", "Tekst osa"),
        ("GraphSpanBg", "Intervalos: fundo", "Intervalos: fondo", "Spans: background", "Intervali: pozadina"),
        ("GraphSpanText", "Intervalos: texto", "Intervalos: texto", "Spans: text", "Intervali: tekst"),
        ("GraphSpanOn", "Intervalo escolhido: fundo", "Intervalo elegido: fondo", "Chosen span: background", "Izabrani interval: pozadina"),
        ("GraphSpanOnText", "Intervalo escolhido: texto", "Intervalo elegido: texto", "Chosen span: text", "Izabrani interval: tekst"),
        ("GraphCursor", "Linha do rato", "Línea del ratón", "Mouse line", "Linija miša"),
        ("GraphTipBg", "Caixa do rato: fundo", "Caja del ratón: fondo", "Mouse box: background", "Okvir miša: pozadina"),
        ("GraphTipText", "Caixa do rato: texto", "Caja del ratón: texto", "Mouse box: text", "Okvir miša: tekst"),
        ("GraphText", "Mensagem sem trades", "Mensaje sin trades", "No-trades message", "Poruka bez trgovina"),
    };
}
