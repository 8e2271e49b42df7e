using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyraVan.App.Ladder;
using CyraVan.App.Theme;

namespace CyraVan.App.Infrastructure;

/// <summary>Localizações da aplicação em disco (<c>%APPDATA%/CyraVan</c>).</summary>
public static class AppPaths
{
    /// <summary>
    /// Static property initializers run in textual order. Root must stay above Logs and Sounds,
    /// which combine it; otherwise they would see null and the type initializer would throw.
    /// </summary>
    public static string Root { get; } = Create(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "CyraVan"));
    public static string Logs { get; } = Create(Path.Combine(Root, "logs"));
    public static string Sounds { get; } = Create(Path.Combine(Root, "sounds"));
    /// <summary>
    /// Only computed, never created. Save depends on Root having been created.
    /// </summary>
    public static string SettingsFile => Path.Combine(Root, "settings.json");

    static string Create(string path)
    {
        // The failure is swallowed and the path is returned anyway. Later file access under it may
        // then fail instead.
        try { Directory.CreateDirectory(path); } catch { /* sem disco não bloqueia o arranque */ }
        return path;
    }
}

/// <summary>Esquema (opcional) de uma zona de texto do visual.</summary>
public sealed class TypeZoneSetting
{
    /// <summary>Letra dessa zona; vazio dá a de base.</summary>
    public string? Family { get; set; }
    /// <summary>Espessura; nil = base.</summary>
    public int? Weight { get; set; }
    /// <summary>Escala em percentagem da base (100 = base); nil = base.</summary>
    public double? Size { get; set; }

    /// <summary>Sem nada a alterar nesta zona.</summary>
    [JsonIgnore] public bool IsDefault => Family == null && (Weight ?? 0) == 0 && (Size ?? 100) == 100;
}

/// <summary>Uma célula do ecrã — monitor + posição, tamanho, topmost, estado "maximizado",
/// modo compacto, colunas escondidas, e o perfil de cores dessa ladder.
/// É o que permite reabrir a escada onde ela estava.</summary>
public sealed class LadderSlot
{
    /// <summary>Posição e tamanho da janela (x, y, width, height).</summary>
    public int[]? Bounds { get; set; }
    public bool TopMost { get; set; }
    /// <summary>Modo "maximizado".</summary>
    public bool Maximized { get; set; }
    /// <summary>Modo compacto.</summary>
    public bool Compact { get; set; }
    /// <summary>Contagens por runner (id → quantas).</summary>
    public Dictionary<string, int>? RunnerCounts { get; set; }
    /// <summary>Colunas por runner.</summary>
    public Dictionary<string, List<int>>? RunnerColumns { get; set; }
    /// <summary>Colunas de stake desta ladder.</summary>
    public List<SlotColumn>? Columns { get; set; }
    /// <summary>Perfil de cores desta ladder.</summary>
    public string? Profile { get; set; }
    /// <summary>Gráfico de evolução ligado nesta ladder.</summary>
    public bool GraphOn { get; set; }
    /// <summary>Timeline de odds ligada nesta ladder.</summary>
    public bool TimelineOn { get; set; }
}

/// <summary>Uma coluna de stake dentro de uma ladder.</summary>
public sealed class SlotColumn
{
    public string? Stake { get; set; }
    public int StakeType { get; set; }
    /// <summary>Esta coluna aceita clicks para apostar/cancelar.</summary>
    public bool Bets { get; set; }
    /// <summary>Janela de tempo do gráfico de evolução, em minutos inteiros — 1, 2, 3…</summary>
    public int GraphSpan { get; set; } = 1;
}

/// <summary>Workspace: ladders posicionadas, guardadas como conjunto e reabríveis de uma vez.</summary>
public sealed class Workspace
{
    public string Name { get; set; } = "";
    /// <summary>Cada célula na sua posição.</summary>
    public List<LadderSlot> Slots { get; set; } = new();
    /// <summary>
    /// Left at its default value when the file has no such entry.
    /// </summary>
    public DateTimeOffset SavedAt { get; set; }
}

/// <summary>Possibilidades do navegador: o que estava aberto, a aba, filtros e ordenação —
/// o que o operador prepara aqui passa a ser o ponto de partida de cada arranque.</summary>
public sealed class NavigatorState
{
    public string? Tab { get; set; }
    /// <summary>Países e ligas abertos (chave do nível), para reabrir onde estava.</summary>
    public List<string> Open { get; set; } = new();
    /// <summary>Países/ligas fechados à mão.</summary>
    public List<string> Closed { get; set; } = new();
    /// <summary>Cartões abertos.</summary>
    public List<string> OpenCards { get; set; } = new();
    public bool FavoritesOnly { get; set; }
    public bool LiveOnly { get; set; }
    public string? Day { get; set; }
    public string? Sport { get; set; }
}

/// <summary>Tema guardado pelo utilizador: visual inteiro (cor, letra e zonas). Aplicar preenche
/// o ThemeColors, aplica a letra e sobrepõe o ThemeType; a app continua a ler os campos simples.</summary>
public sealed class SavedTheme
{
    public string Name { get; set; } = "";
    public bool DarkTheme { get; set; } = true;
    /// <summary>Cor de acento.</summary>
    public string Accent { get; set; } = "orange";
    public Dictionary<string, string> Colors { get; set; } = new();
    public string UiFontFamily { get; set; } = "Exo 2";
    public string? UiNumericFamily { get; set; } = "Cairo";
    public double UiFontScale { get; set; } = 1;
    public int UiFontWeight { get; set; } = 0;
    public string TextRendering { get; set; } = "antialias";
    public double CornerRadius { get; set; } = 4;
    public Dictionary<string, TypeZoneSetting> Type { get; set; } = new();

    /// <summary>
    /// Colors and zones are copied, so later edits to the live settings do not change the saved
    /// theme.
    /// </summary>
    public static SavedTheme From(AppSettings s, string name) => new()
    {
        Name = name,
        DarkTheme = s.DarkTheme,
        Accent = s.Accent,
        Colors = new(s.ThemeColors),
        UiFontFamily = s.UiFontFamily,
        UiNumericFamily = s.UiNumericFamily,
        UiFontScale = s.UiFontScale,
        UiFontWeight = s.UiFontWeight,
        TextRendering = s.TextRendering,
        CornerRadius = s.CornerRadius,
        Type = s.ThemeType.ToDictionary(kv => kv.Key, kv => new TypeZoneSetting
        {
            Family = kv.Value.Family,
            Weight = kv.Value.Weight,
            Size = kv.Value.Size,
        }),
    };

    /// <summary>
    /// Copies again, so the live settings and the saved theme never share dictionaries. TextHinting
    /// is not part of a saved theme and is left as it is.
    /// </summary>
    public void ApplyTo(AppSettings s)
    {
        s.DarkTheme = DarkTheme;
        s.Accent = Accent;
        s.ThemeColors = new(Colors);
        s.UiFontFamily = UiFontFamily;
        s.UiNumericFamily = UiNumericFamily;
        s.UiFontScale = UiFontScale;
        s.UiFontWeight = UiFontWeight;
        s.TextRendering = TextRendering;
        s.CornerRadius = CornerRadius;
        s.ThemeType = Type.ToDictionary(kv => kv.Key, kv => new TypeZoneSetting
        {
            Family = kv.Value.Family,
            Weight = kv.Value.Weight,
            Size = kv.Value.Size,
        });
        // Marks the applied theme only by its name.
        s.ThemeName = Name;
    }
}

/// <summary>Preferências da aplicação em JSON junto dos dados do utilizador.</summary>
public sealed class AppSettings : IProfile
{
    /// <summary>
    /// Used only for writing. Property names are written as they stand, and reading uses default
    /// options, which match names case-sensitively and ignore unknown keys. Renaming a property
    /// therefore drops its stored value on the next load.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Language { get; set; } = "pt";
    public bool DarkTheme { get; set; } = true;
    public bool RememberMe { get; set; } = true;

    /// <summary>
    /// Load rewrites any other domain back to this value.
    /// </summary>
    public string Domain { get; set; } = "exchange.example";
    /// <summary>Tokens de dispositivo por username e host — o código 2FA só se
    /// pede uma vez por dispositivo. Chave = username, valor = host → token.</summary>
    public Dictionary<string, Dictionary<string, string>> DeviceTokens { get; set; } = new();
    public string? RememberedUsername { get; set; }

    // O que o operador prepara no navegador passa a ser o ponto de partida de cada arranque.
    public NavigatorState? NavigatorLast { get; set; }

    // Favoritos do navegador.
    public List<string> FavoriteMarketIds { get; set; } = new();
    public List<string> FavoriteMarketNames { get; set; } = new();
    public Dictionary<string, string> FavoriteMarketEvents { get; set; } = new();
    public List<string> FavoriteEventIds { get; set; } = new();
    public List<string> FavoriteCompetitionIds { get; set; } = new();
    public string NavigatorStartTab { get; set; } = "Markets";
    public string NavigatorStartDay { get; set; } = "All";
    public string NavigatorSort { get; set; } = "time";
    public bool ShowCounts { get; set; } = true;
    public bool ShowVolume { get; set; } = true;
    /// <summary>Linhas-guia entre tabela e cartões no navegador.</summary>
    public bool ShowGuides { get; set; } = true;
    /// <summary>Cartões em grelha em vez de coluna única.</summary>
    public bool NavigatorGrid { get; set; }
    /// <summary>Mínimo de px por cartão na grelha.</summary>
    public int CardMinWidth { get; set; } = 260;
    /// <summary>Abrir países e competições logo no carregamento.</summary>
    public bool AutoOpenCountries { get; set; }
    /// <summary>Colunas de mercados em cada cartão.</summary>
    public int CardMarketColumns { get; set; }
    /// <summary>Intervalo de actualização do catálogo, em minutos.</summary>
    public int CatalogRefreshMinutes { get; set; } = 2;

    /// <summary>Estilo das ladders.</summary>
    public LadderStyle Ladder { get; set; } = new();
    /// <summary>Stake base das ladders.</summary>
    public decimal LadderStake { get; set; } = 1;
    /// <summary>A ordem entra no fim do clique, não logo ao carregar.</summary>
    public bool PlaceOnRelease { get; set; } = true;
    public bool AutoCentreOnLeave { get; set; } = true;
    public bool CountClosingFee { get; set; } = true;
    public bool CancelNewestOnClick { get; set; } = true;
    /// <summary>Gesto (texto de teclas) de cada acção da aba Shortcuts. Chave = nome da acção;
    /// ausente cai no fallback fixo.</summary>
    public Dictionary<string, string> Shortcuts { get; set; } = new();

    /// <summary>Moeda de exibição das stakes: "account" mostra na moeda da conta; uma ISO converte.
    /// Só display.</summary>
    public string Currency { get; set; } = "account";
    // Taxas de câmbio (ISO → por 1 unidade da conta), guardadas para funcionar offline.
    public Dictionary<string, decimal> FxRates { get; set; } = new();
    // Pedir confirmação ao sair.
    public bool ConfirmExit { get; set; } = true;
    /// <summary>Tooltips com o significado dos botões.</summary>
    public bool ShowTooltips { get; set; } = true;
    // Avisos sonoros.
    public bool SoundsOn { get; set; } = true;
    public int SoundVolume { get; set; } = 70;
    /// <summary>Som por acontecimento: ausente = o do defeito, "-" = mudo, nome (relativo a
    /// %APPDATA%/CyraVan/sounds, senão à pasta da aplicação) = ficheiro escolhido.</summary>
    public Dictionary<string, string> Sounds { get; set; } = new();

    /// <summary>Perfis das ladders.</summary>
    public List<Profile> Profiles { get; set; } = new();
    /// <summary>Regras que trocam o perfil de cores das ladders conforme a categoria do mercado.</summary>
    public List<AutoProfileRule> AutoProfiles { get; set; } = new();
    /// <summary>Cores usadas no color picker, mais recentes primeiro.</summary>
    public List<string> RecentColours { get; set; } = new();
    /// <summary>Layout das ladders ao sair — monitor, posição, topmost, compacto.</summary>
    public List<LadderSlot> LadderSlots { get; set; } = new();
    /// <summary>Conjuntos guardados de ladders, reabríveis de uma vez.</summary>
    public List<Workspace> Workspaces { get; set; } = new();
    /// <summary>Cor de acento da interface.</summary>
    public string Accent { get; set; } = "orange";
    /// <summary>Confirmar apostas antes de as enviar.</summary>
    public bool ConfirmBets { get; set; }
    public bool CancelOnHedge { get; set; }
    public bool WarnCloseNotHedged { get; set; }
    public bool WarnCloseUnmatched { get; set; }
    public bool CrossMatchBinary { get; set; }
    // As teclas de cancelar actuam na escada inteira; desligado, só na janela com o foco.
    public bool CancelKeysWholeLadder { get; set; }
    public bool BrushWithoutKey { get; set; }
    /// <summary>Data das taxas de câmbio guardadas.</summary>
    public string? FxDate { get; set; }
    public string? FxCheckedOn { get; set; }
    // As ladders vêm para a frente quando o rato passa.
    public bool FrontOnHover { get; set; }
    /// <summary>Fechar a principal fecha também as janelas abertas a partir das opções.</summary>
    public bool CloseTreeWithMain { get; set; } = true;
    /// <summary>Janelas a abrir a partir das opções (papel e id).</summary>
    public List<CyraVan.App.Tree.WindowSettings> Windows { get; set; } = new();
    public int TreeFontSize { get; set; } = 13;
    public string RowDensity { get; set; } = "normal";            // compact | normal | comfortable

    /// <summary>Cores individuais escolhidas nos seletores — chave do
    /// token → cor (vazio = cor de defeito). Sobrepõe-se ao esquema do tema.</summary>
    public Dictionary<string, string> ThemeColors { get; set; } = new();
    /// <summary>Versão das definições de letra — controla a migração única das letras.</summary>
    public int FontsVersion { get; set; }
    /// <summary>Letra base da interface.</summary>
    public string UiFontFamily { get; set; } = "Exo 2";
    /// <summary>Letra dos números da interface (vazio = a base). Zona "numbers".</summary>
    public string? UiNumericFamily { get; set; } = "Cairo";
    public double UiFontScale { get; set; } = 1.0;
    /// <summary>Espessura de letra da interface (0 = normal).</summary>
    public int UiFontWeight { get; set; }
    /// <summary>Tema guardado pelo utilizador que está aplicado.</summary>
    public string? ThemeName { get; set; }
    public string TextRendering { get; set; } = "antialias";
    public string TextHinting { get; set; } = "none";
    public double CornerRadius { get; set; } = 4;
    /// <summary>Esquema (opcional) por zona do visual — letra, espessura e tamanho de cada zona.
    /// Chave = código da zona; ausente = sem nada a alterar.</summary>
    public Dictionary<string, TypeZoneSetting> ThemeType { get; set; } = new();
    /// <summary>Temas guardados pelo utilizador (cor, letra e zonas).</summary>
    public List<SavedTheme> SavedThemes { get; set; } = new();

    /// <summary>
    /// Deep copy by a JSON round trip. ReadOnly is not serialized, so the clone always starts
    /// writable, and Migrate is not run on it.
    /// </summary>
    public AppSettings Clone() => JsonSerializer.Deserialize<AppSettings>(
        JsonSerializer.Serialize(this, Json)) ?? new AppSettings();

    /// <summary>Reatribui TODAS as preferências a partir de outra instância — o mesmo AppSettings é
    /// partilhado por referência, por isso <i>substituir</i> a referência quebrava a partilha.
    /// Percorrer as propriedades por reflexão evita esquecer alguma quando a lista cresce.</summary>
    public void CopyFrom(AppSettings other)
    {
        // This is a shallow copy: afterwards, lists and dictionaries are shared with other, so
        // changing one instance's collections changes both.
        foreach (var p in typeof(AppSettings).GetProperties())
        {
            // ReadOnly is skipped so this instance keeps its own save switch.
            if (!p.CanRead || !p.CanWrite || p.Name == nameof(ReadOnly)) continue;
            p.SetValue(this, p.GetValue(other));
        }
    }


    public static AppSettings Load()
    {
        try
        {
            // With no file, defaults are returned without migration. Their FontsVersion is 0, so
            // the migration runs on the first load after a save. A file that holds JSON null
            // yields defaults that still go through Migrate.
            if (File.Exists(AppPaths.SettingsFile))
                return Migrate(JsonSerializer.Deserialize<AppSettings>(
                    File.ReadAllText(AppPaths.SettingsFile)) ?? new AppSettings());
        }
        catch (Exception ex)
        {
            // Ficheiro corrompido ou ilegível não impede abrir com os valores de origem.
            Log.Info("SETTINGS", $"leitura falhou ({ex.GetType().Name}) — a usar valores de origem");
        }
        // Also reached after any read or migration failure. A later Save then replaces the
        // unreadable file with these values.
        return new AppSettings();
    }

    /// <summary>Quem chegou aqui com um domínio antigo volta ao oficial.</summary>
    static AppSettings Migrate(AppSettings s)
    {
        // The check ignores case, so the same domain with different casing is kept as stored.
        if (!s.Domain.Equals("exchange.example", StringComparison.OrdinalIgnoreCase))
        {
            Log.Info("SETTINGS", $"domínio {s.Domain} passou a exchange.example");
            s.Domain = "exchange.example";
        }
        // Letras: antes a UI pedia Inter sem letra de números — migra uma vez para as de base.
        if (s.FontsVersion < 1)
        {
            // Only this exact pair is rewritten; any other chosen fonts are kept.
            if (s.UiFontFamily == "Inter" && s.UiNumericFamily == null)
            {
                s.UiFontFamily = "Exo 2";
                s.UiNumericFamily = "Cairo";
            }
            ThemeManager.NormalizeZones(s.ThemeType, s);
            foreach (var t in s.SavedThemes) ThemeManager.NormalizeZones(t.Type, s);
            // Set last so the block runs once. It is persisted only by the next Save; until then
            // it repeats on every load.
            s.FontsVersion = 1;
            Log.Info("SETTINGS",
                $"letras migradas: {s.UiFontFamily} / {s.UiNumericFamily ?? "-"}, {s.ThemeType.Count} zona(s)");
        }
        return s;
    }

    /// <summary>Com esta marca, <see cref="Save"/> fica desligado e nada é gravado.</summary>
    [JsonIgnore] public bool ReadOnly { get; set; }

    /// <summary>Guarda sem lançar: a UI segue mesmo que o disco não esteja disponível.</summary>
    public void Save()
    {
        if (ReadOnly) return;
        try
        {
            // Writing to a temp file and then moving it means a failure mid-write leaves the
            // previous settings.json whole, not truncated. A failed write can leave the .tmp file
            // behind.
            var temp = AppPaths.SettingsFile + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            // overwrite is needed because the target normally exists. Without it, every save after
            // the first would throw and only be logged.
            File.Move(temp, AppPaths.SettingsFile, overwrite: true);
        }
        catch (Exception ex) { Log.Info("SETTINGS", $"gravar falhou ({ex.GetType().Name})"); }
    }
}
