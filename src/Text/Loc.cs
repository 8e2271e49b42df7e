/*
 * Supplies UI text in Portuguese, Spanish, English and Serbian from one keyed table, through a
 * shared instance that views bind to. Language holds the active code. T turns a key into the text
 * in that code's column; the named properties and the indexer are thin wrappers over T. Pick
 * chooses among four literals for text kept outside the table, and the format methods fill the
 * single {0} slot of a looked-up pattern. Nothing is cached, so after the setter's one empty-name
 * notification, every getter returns the new column the next time it is read.
 */
using System.ComponentModel;
using System.Globalization;
using CyraVan.App.Theme;

namespace CyraVan.App.Text;

/// <summary>
/// The UI language ("Language" setting). The one strings table for every screen — pt, es, en
/// and sr, kept in step; an unknown language code reads the Portuguese column. Raises
/// PropertyChanged (empty name = "every property") so bound views re-read all of it the
/// moment the user switches language.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// The shared instance that callers and bindings read; it starts in Portuguese because
    /// _language is initialised to "pt". Static fields initialise in textual order, so this runs
    /// before AllLanguages, Languages and Table exist. That is harmless only because construction
    /// reads none of them; a constructor that touched Languages or Table would see null.
    /// </summary>
    public static Loc I { get; } = new();

    /// <summary>(code, display name) — the column order of the table.</summary>
    public static readonly (string Code, string Name)[] AllLanguages =
    {
        ("pt", "PT"), ("es", "ES"), ("en", "EN"), ("sr", "SR"),
    };
    /// <summary>The subset of <see cref="AllLanguages"/> enabled in Brand.Languages.</summary>
    public static readonly (string Code, string Name)[] Languages =
        AllLanguages.Where(l => Brand.Languages.Contains(l.Code)).ToArray();

    /// <summary>
    /// Raised synchronously on whichever thread assigns Language, and only from that setter. It
    /// always carries an empty property name, so a subscriber must treat every event as "all text
    /// may have changed" rather than wait for a specific name.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The initial value is not run through the setter, so it stays "pt" whatever Brand.Languages
    /// enables. After that, only the setter writes it, which keeps it to an enabled code or "pt".
    /// </summary>
    private string _language = "pt";

    /// <summary>One of the <see cref="Languages"/> codes — anything else falls back
    /// to "pt". Setting it re-reads every bound string.</summary>
    public string Language
    {
        // Returns the stored code without further checks. It is always a code that T can find in
        // AllLanguages, because the setter is the only writer after initialisation.
        get => _language;
        set
        {
            // Membership is tested against the enabled subset Languages, not AllLanguages. A code
            // that has a table column but is not enabled in Brand.Languages is therefore treated
            // like an unknown one. Codes compare exactly, so null, "", "EN" and "de" all become
            // "pt"; with "sr" disabled, setting "sr" also yields "pt".
            var v = Languages.Any(l => l.Code == value) ? value : "pt";
            // Assigning the current code, or assigning any rejected code while already in
            // Portuguese, returns here without raising PropertyChanged, so repeated identical sets
            // cause no re-read of bound text.
            if (v == _language) return;
            // Stored before the event is raised, so any handler that reads a property during the
            // notification already gets text from the new column.
            _language = v;
            // Subscribers receive an empty PropertyName rather than "Language", so a handler that
            // filters for the name "Language" never matches this event.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    /// <summary>Each row is { Portuguese, Spanish, English, Serbian }, in the order of
    /// <see cref="AllLanguages"/>. A missing key is shown as the raw key.</summary>
    private static readonly Dictionary<string, string[]> Table = new()
    {
        ["Tagline"] = new[] { "O teu portal de trading na exchange",
                              "Tu portal de trading en el exchange",
                              "Your betting exchange portal",
                              "Vaš portal za berzu klađenja" },
        ["Username"] = new[] {"Utilizador", "Usuario", "Username", "Korisničko ime"},
        ["Password"] = new[] {"Palavra-passe", "Contraseña", "Password", "Lozinka"},
        ["RememberMe"] = new[] {"Lembrar-me", "Recordarme", "Remember me", "Zapamti me"},
        ["SignIn"] = new[] {"Entrar", "Entrar", "Sign in", "Prijavi se"},
        ["SigningIn"] = new[] {"A entrar…", "Entrando…", "Signing in…", "Prijavljivanje…"},
        ["ForgotPassword"] = new[] {"Esqueceste-te da palavra-passe?",
                                    "¿Olvidaste tu contraseña?",
                                    "Forgot your password?",
                                    "Zaboravili ste lozinku?"},
        ["NoAccount"] = new[] {"Não tens conta?", "¿No tienes cuenta?", "No account yet?", "Nemate nalog?"},
        ["CreateAccount"] = new[] {"Criar conta", "Crear cuenta", "Create one", "Napravite nalog"},
        ["OpenLogs"] = new[] {"Abrir registos", "Abrir registros", "Open logs", "Otvori zapise"},
        ["ConnChecking"] = new[] {"A verificar a ligação…", "Comprobando la conexión…", "Checking connection…", "Proveravam vezu…"},
        ["ConnOffline"] = new[] {"Sem ligação à internet", "Sin conexión a internet",
                                 "No internet connection", "Nema internet veze"},
        ["ConnOk"] = new[] {"Ligação OK · {0}", "Conexión OK · {0}", "Connected · {0}", "Povezano · {0}"},
        ["NeedCredentials"] = new[] {"Escreve o utilizador e a palavra-passe.",
                                     "Escribe el usuario y la contraseña.",
                                     "Enter your username and password.",
                                     "Unesite korisničko ime i lozinku."},
        ["LinkSoon"] = new[] {"Esta ligação fica disponível em breve.",
                              "Este enlace estará disponible pronto.",
                              "This link will be available soon.",
                              "Ova veza će uskoro biti dostupna."},
        ["Settings"] = new[] {"Definições", "Ajustes", "Settings", "Podešavanja"},
        ["Theme"] = new[] {"Tema", "Tema", "Theme", "Tema"},
        ["RefreshMarkets"] = new[] {"Refrescar mercados", "Actualizar mercados", "Refresh markets", "Osveži tržišta"},
        ["Close"] = new[] {"Fechar", "Cerrar", "Close", "Zatvori"},
        ["ShowPassword"] = new[] {"Mostrar palavra-passe", "Mostrar contraseña", "Show password", "Prikaži lozinku"},
        ["Welcome"] = new[] {"Bem-vindo, {0}", "Bienvenido, {0}", "Welcome, {0}", "Dobrodošli, {0}"},
        ["SignOut"] = new[] {"Terminar sessão", "Cerrar sesión", "Sign out", "Odjavi se"},
        ["MainPlaceholder"] = new[] {"Navegador de mercados — em construção.", "Navegador de mercados — en construcción.",
                                     "Market navigator — coming soon.", "Pregled tržišta — u izradi."},
        ["CodeEmail"] = new[] { "Enviámos um código para o teu email. Escreve-o para confirmar este dispositivo.",
                                "Te enviamos un código por email. Escríbelo para confirmar este dispositivo.",
                                "We sent a code to your email. Enter it to confirm this device.",
                                "Poslali smo vam kod na e-poštu. Unesite ga da potvrdite ovaj uređaj."},
        ["CodeTotp"] = new[] { "Escreve o código da tua app de autenticação.",
                               "Escribe el código de tu app de autenticación.",
                               "Enter the code from your authenticator app.",
                               "Unesite kod iz aplikacije za autentifikaciju."},
        ["CodePlaceholder"] = new[] {"Código", "Código", "Code", "Kod"},
        ["Confirm"] = new[] {"Confirmar", "Confirmar", "Confirm", "Potvrdi"},
        ["Back"] = new[] {"Voltar", "Volver", "Back", "Nazad"},
        ["BadCredentials"] = new[] { "Utilizador ou palavra-passe errados.",
                                     "Usuario o contraseña incorrectos.",
                                     "Wrong username or password.",
                                     "Pogrešno korisničko ime ili lozinka."},
        ["BadCode"] = new[] { "Código inválido ou expirado.", "Código inválido o caducado.",
                              "Invalid or expired code.", "Nevažeći ili istekao kod."},
        ["NeedCode"] = new[] {"Escreve o código.", "Escribe el código.", "Enter the code.", "Unesite kod."},
        ["Unreachable"] = new[] { "Não foi possível ligar à {0}. Tenta outra vez.",
                                  "No se pudo conectar con {0}. Inténtalo de nuevo.",
                                  "Couldn't reach {0}. Please try again.",
                                  "Povezivanje sa {0} nije uspelo. Pokušajte ponovo."},
        ["Balance"] = new[] {"Saldo {0}", "Saldo {0}", "Balance {0}", "Stanje {0}"},

        // --- navigator ---
        ["Sports"] = new[] {"Desportos", "Deportes", "Sports", "Sportovi"},
        ["Favorites"] = new[] {"Favoritos", "Favoritos", "Favourites", "Omiljeno"},
        ["Search"] = new[] {"Pesquisar evento ou mercado…", "Buscar evento o mercado…",
                            "Search event or market…", "Pretraži događaj ili tržište…"},
        ["FilterAll"] = new[] {"Todos", "Todos", "All", "Sve"},
        ["FilterLive"] = new[] {"Live", "En vivo", "Live", "Uživo"},
        ["FilterToday"] = new[] {"Hoje", "Hoy", "Today", "Danas"},
        ["FilterTomorrow"] = new[] {"Amanhã", "Mañana", "Tomorrow", "Sutra"},
        ["LiveBadge"] = new[] {"LIVE", "EN VIVO", "LIVE", "UŽIVO"},
        ["Markets"] = new[] {"{0} mercados", "{0} mercados", "{0} markets", "{0} tržišta"},
        ["NoEvents"] = new[] {"Sem eventos para este filtro.", "Sin eventos para este filtro.",
                              "No events for this filter.", "Nema događaja za ovaj filter."},
        ["NoFavorites"] = new[] { "Ainda não tens favoritos. Toca na ★ antes de um mercado.",
                                  "Aún no tienes favoritos. Toca la ★ antes de un mercado.",
                                  "No favourites yet. Tap the ★ before a market.",
                                  "Još nemate omiljena tržišta. Kliknite ★ ispred tržišta."},
        ["DemoData"] = new[] {"Dados de demonstração", "Datos de demostración",
                              "Demo data", "Demo podaci"},
        ["Notifications"] = new[] {"Notificações", "Notificaciones", "Notifications", "Obaveštenja"},
        ["Language"] = new[] {"Língua", "Idioma", "Language", "Jezik"},
        ["AddFavorite"] = new[] {"Adicionar aos favoritos", "Añadir a favoritos",
                                 "Add to favourites", "Dodaj u omiljeno"},
        ["RemoveFavorite"] = new[] {"Tirar dos favoritos", "Quitar de favoritos",
                                    "Remove from favourites", "Ukloni iz omiljenih"},
        // sports
        ["SportSoccer"] = new[] {"Futebol", "Fútbol", "Football", "Fudbal"},
        ["SportTennis"] = new[] {"Ténis", "Tenis", "Tennis", "Tenis"},
        ["SportBasketball"] = new[] {"Basquetebol", "Baloncesto", "Basketball", "Košarka"},
        ["SportIceHockey"] = new[] {"Hóquei no gelo", "Hockey sobre hielo", "Ice hockey", "Hokej na ledu"},
        ["SportAmericanFootball"] = new[] {"Futebol americano", "Fútbol americano", "American football", "Američki fudbal"},
        ["SportRugbyUnion"] = new[] {"Râguebi", "Rugby", "Rugby union", "Ragbi"},
        ["SportRugbyLeague"] = new[] {"Râguebi league", "Rugby league", "Rugby league", "Ragbi liga"},
        ["SportCricket"] = new[] {"Críquete", "Críquet", "Cricket", "Kriket"},
        ["SportGolf"] = new[] {"Golfe", "Golf", "Golf", "Golf"},
        ["SportMma"] = new[] {"MMA", "MMA", "MMA", "MMA"},
        ["SportAussieRules"] = new[] {"Futebol australiano", "Fútbol australiano", "Aussie rules", "Australijski fudbal"},
        ["SportBaseball"] = new[] {"Basebol", "Béisbol", "Baseball", "Bejzbol"},
        ["SportBoxing"] = new[] {"Boxe", "Boxeo", "Boxing", "Boks"},
        ["SportHandball"] = new[] {"Andebol", "Balonmano", "Handball", "Rukomet"},
        ["SportDarts"] = new[] {"Dardos", "Dardos", "Darts", "Pikado"},
        ["SportSnooker"] = new[] {"Snooker", "Snooker", "Snooker", "Snuker"},
        ["LoadingCatalog"] = new[] {"A carregar mercados…", "Cargando mercados…",
                                    "Loading markets…", "Učitavanje tržišta…"},
        ["CatalogFailed"] = new[] { "Não foi possível carregar os mercados. A tentar de novo…",
                                    "No se pudieron cargar los mercados. Reintentando…",
                                    "Couldn't load markets. Retrying…",
                                    "Učitavanje tržišta nije uspelo. Pokušavam ponovo…"},
        ["LoadingShort"] = new[] {"A carregar…", "Cargando…", "Loading…", "Učitavanje…"},
        // --- in-app navigator ---
        ["MarketNavigator"] = new[] {"Navegador de mercados", "Navegador de mercados",
                                     "Market navigator", "Navigator tržišta"},
        ["FilterFutures"] = new[] {"Futuros", "Futuros", "Futures", "Kasnije"},
        ["TabMarkets"] = new[] {"Mercados", "Mercados", "Markets", "Tržišta"},
        ["TabGames"] = new[] {"Jogos", "Partidos", "Games", "Utakmice"},
        ["TabLeagues"] = new[] {"Ligas", "Ligas", "Leagues", "Lige"},
        ["NoGames"] = new[] { "Sem jogos favoritos. Toca na ★ de um jogo ou de um mercado.",
                              "Sin partidos favoritos. Toca la ★ de un partido o de un mercado.",
                              "No favourite games. Tap the ★ on a game or a market.",
                              "Nema omiljenih utakmica. Kliknite ★ na utakmici ili tržištu."},
        ["NoLeagues"] = new[] { "Sem ligas favoritas. Toca na ★ de uma liga.", "Sin ligas favoritas. Toca la ★ de una liga.",
                                "No favourite leagues. Tap the ★ on a league.", "Nema omiljenih liga. Kliknite ★ na ligi."},
        ["NoLive"] = new[] { "Nenhum jogo live neste desporto.", "Nada en vivo en este deporte.",
                             "Nothing live in this sport.", "Ništa uživo u ovom sportu."},
        // --- settings ---
        ["Save"] = new[] {"Guardar", "Guardar", "Save", "Sačuvaj"},
        ["Cancel"] = new[] {"Cancelar", "Cancelar", "Cancel", "Otkaži"},
        ["TabGeneral"] = new[] {"Geral", "General", "General", "Opšte"},
        ["TabNavigator"] = new[] {"Navegador", "Navegador", "Navigator", "Navigator"},
        ["TabStaking"] = new[] {"Staking", "Staking", "Staking", "Ulozi"},
        ["TabVisual"] = new[] {"Visual", "Visual", "Visual", "Izgled"},
        ["SecSignIn"] = new[] {"Entrada", "Inicio de sesión", "Sign-in", "Prijava"},
        ["SecLogs"] = new[] {"Registos", "Registros", "Logs", "Zapisi"},
        ["SecView"] = new[] {"Vista", "Vista", "View", "Prikaz"},
        ["DefaultView"] = new[] {"Vista do navegador", "Vista del navegador", "Navigator view", "Prikaz navigatora"},
        ["ViewTree"] = new[] {"Árvore", "Árbol", "Tree", "Stablo"},
        ["ViewGrid"] = new[] {"Grelha", "Cuadrícula", "Grid", "Mreža"},
        ["StartTab"] = new[] {"Separador ao abrir", "Pestaña al abrir", "Tab on open", "Kartica pri otvaranju"},
        ["StartDay"] = new[] {"Dia ao abrir", "Día al abrir", "Day on open", "Dan pri otvaranju"},
        ["SortBy"] = new[] {"Ordenar jogos", "Ordenar partidos", "Sort games", "Sortiraj utakmice"},
        ["SortTime"] = new[] {"Hora", "Hora", "Time", "Vreme"},
        ["SortVolume"] = new[] {"Volume", "Volumen", "Volume", "Promet"},
        ["SortName"] = new[] {"Nome", "Nombre", "Name", "Naziv"},
        ["AutoOpenCountries"] = new[] {"Países já abertos", "Países ya abiertos",
                                       "Countries open by default", "Zemlje odmah otvorene"},
        ["SecGrid"] = new[] {"Grelha", "Cuadrícula", "Grid", "Mreža"},
        ["CardMinWidth"] = new[] {"Largura mínima do cartão", "Ancho mínimo de la tarjeta",
                                  "Minimum card width", "Minimalna širina kartice"},
        ["CardMarketCols"] = new[] {"Colunas de mercados no cartão", "Columnas de mercados en la tarjeta",
                                    "Market columns in a card", "Kolone tržišta u kartici"},
        ["Auto"] = new[] {"Automático", "Automático", "Automatic", "Automatski"},
        ["SecData"] = new[] {"Dados", "Datos", "Data", "Podaci"},
        ["RefreshEvery"] = new[] {"Refrescar mercados (min)", "Actualizar mercados (min)",
                                  "Refresh markets (min)", "Osveži tržišta (min)"},
        ["StakingNote"] = new[] { "Usado pela ladder, que entra a seguir.", "Lo usará la ladder, que llega a continuación.",
                                  "Used by the ladder, which comes next.", "Koristi lestvica, koja stiže uskoro."},
        ["DefaultStake"] = new[] {"Stake por omissão", "Stake por defecto", "Default stake", "Podrazumevani ulog"},
        ["StakeType"] = new[] {"Tipo de stake", "Tipo de stake", "Stake type", "Vrsta uloga"},
        ["StakeTypeStake"] = new[] {"Stake", "Stake", "Stake", "Ulog"},
        ["StakeTypeLiability"] = new[] {"Responsabilidade", "Responsabilidad", "Liability", "Odgovornost"},
        ["ConfirmBets"] = new[] {"Confirmar cada aposta", "Confirmar cada apuesta",
                                 "Confirm each bet", "Potvrdi svaku opkladu"},
        ["SecPresets"] = new[] {"Atalhos de stake", "Atajos de stake", "Stake presets", "Prečice uloga"},
        ["Preset"] = new[] {"Atalho {0}", "Atajo {0}", "Preset {0}", "Prečica {0}"},
        ["ThemeDark"] = new[] {"Escuro", "Oscuro", "Dark", "Tamna"},
        ["ThemeLight"] = new[] {"Claro", "Claro", "Light", "Svetla"},
        ["AccentColour"] = new[] {"Cor de destaque", "Color de acento", "Accent colour", "Boja naglaska"},
        ["Accent_orange"] = new[] {"Laranja", "Naranja", "Orange", "Narandžasta"},
        ["Accent_blue"] = new[] {"Azul", "Azul", "Blue", "Plava"},
        ["Accent_green"] = new[] {"Verde", "Verde", "Green", "Zelena"},
        ["Accent_violet"] = new[] {"Violeta", "Violeta", "Violet", "Ljubičasta"},
        ["Accent_red"] = new[] {"Vermelho", "Rojo", "Red", "Crvena"},
        ["SecTree"] = new[] {"Árvore", "Árbol", "Tree", "Stablo"},
        ["TreeFont"] = new[] {"Tamanho da letra", "Tamaño de letra", "Font size", "Veličina slova"},
        ["Density"] = new[] {"Densidade das linhas", "Densidad de filas", "Row density", "Gustina redova"},
        ["DensityCompact"] = new[] {"Compacta", "Compacta", "Compact", "Zbijeno"},
        ["DensityNormal"] = new[] {"Normal", "Normal", "Normal", "Normalno"},
        ["DensityRelaxed"] = new[] {"Folgada", "Holgada", "Relaxed", "Prozračno"},
        ["ShowGuides"] = new[] {"Mostrar guias da árvore", "Mostrar guías del árbol",
                                "Show tree guides", "Prikaži vodilje stabla"},
        ["ShowCounts"] = new[] {"Mostrar contagem de jogos", "Mostrar número de partidos",
                                "Show game counts", "Prikaži broj utakmica"},
        ["ShowVolume"] = new[] {"Mostrar volume", "Mostrar volumen", "Show volume", "Prikaži promet"},
        ["TreeView"] = new[] {"Vista em árvore", "Vista en árbol", "Tree view", "Prikaz stabla"},
        ["GridView"] = new[] {"Vista em grelha", "Vista en cuadrícula", "Grid view", "Prikaz mreže"},
        ["PickMarket"] = new[] {"Escolhe um mercado no navegador.", "Elige un mercado en el navegador.",
                                "Pick a market in the navigator.", "Izaberite tržište u navigatoru."},
        ["LadderSoon"] = new[] {"A ladder deste mercado entra a seguir.",
                                "La ladder de este mercado llega a continuación.",
                                "This market's ladder comes next.",
                                "Lestvica ovog tržišta stiže uskoro."},
        ["Volume"] = new[] {"Volume {0}", "Volumen {0}", "Matched {0}", "Promet {0}"},
        ["Starts"] = new[] {"Começa {0}", "Empieza {0}", "Starts {0}", "Počinje {0}"},
    };

    /// <summary>
    /// Reaches table rows that have no named property, such as the Sport… and Accent_… keys. For
    /// example, Loc.I["SportTennis"] with "es" active gives "Tenis", and an unknown key comes back
    /// unchanged. It performs the same lookup as T.
    /// </summary>
    public string this[string key] => T(key);

    /// <summary>Picks the current-language value out of four renderings
    /// (pt, es, en, sr) — for strings a view owns outside the table.</summary>
    public string Pick(string pt, string es, string en, string sr) => _language switch
    {
        "es" => es,
        "en" => en,
        "sr" => sr,
        _ => pt,
    };

    /// <summary>
    /// Finds the column index of _language in AllLanguages, then reads that slot from the key's
    /// row. Every row must therefore hold one entry per AllLanguages column, in that order. A
    /// shorter row throws IndexOutOfRangeException once a later language is active. A null key
    /// throws ArgumentNullException from the dictionary lookup.
    /// </summary>
    public string T(string key)
    {
        // The index comes from AllLanguages rather than Languages, so it matches the table's fixed
        // column order however many languages are enabled. For example, "en" is always slot 2,
        // even when "es" is disabled.
        var idx = Array.FindIndex(AllLanguages, l => l.Code == _language);
        // A missing key returns the key text itself, so a misspelt key appears on screen as that
        // literal key instead of throwing. Matching uses the dictionary's default comparer, which
        // is ordinal and case-sensitive, so "signin" does not find "SignIn".
        if (!Table.TryGetValue(key, out var v)) return key;
        // Math.Max turns FindIndex's -1, for a code absent from AllLanguages, into 0, the
        // Portuguese column. That matches Pick's fallback. Example: with "sr" active, idx is 3 and
        // "Close" gives "Zatvori".
        return v[Math.Max(0, idx)];
    }

    /// <summary>
    /// Each named property calls T anew on every get, which is why a single empty-name notification
    /// is enough to refresh every binding to these properties.
    /// </summary>
    public string Tagline => T("Tagline");
    public string Username => T("Username");
    public string Password => T("Password");
    public string RememberMe => T("RememberMe");
    public string SignIn => T("SignIn");
    public string SigningIn => T("SigningIn");
    public string ForgotPassword => T("ForgotPassword");
    public string NoAccount => T("NoAccount");
    public string CreateAccount => T("CreateAccount");
    public string OpenLogs => T("OpenLogs");
    /// <summary>
    /// Kept out of the table and chosen by Pick, which switches on the code directly; any
    /// unrecognised code gives the Portuguese sentence, as T does. Because it is evaluated on each
    /// get, it follows Language changes like the table-backed properties.
    /// </summary>
    public string Tables => Pick("Mesas: guardar / usar o layout das ladders",
                                 "Mesas: guardar / usar el layout de las ladders",
                                 "Tables: save / use the ladders' layout",
                                 "Stolovi: sačuvaj / koristi raspored lestvica");
    /// <summary>
    /// Only the fixed texts have properties; ConnOk, Welcome, Balance and the other texts with a
    /// {0} slot are the methods at the end, because they need a value.
    /// </summary>
    public string ConnChecking => T("ConnChecking");
    public string ConnOffline => T("ConnOffline");
    public string NeedCredentials => T("NeedCredentials");
    public string LinkSoon => T("LinkSoon");
    public string Settings => T("Settings");
    public string Theme => T("Theme");
    public string RefreshMarkets => T("RefreshMarkets");
    public string Close => T("Close");
    public string ShowPassword => T("ShowPassword");
    public string SignOut => T("SignOut");
    public string MainPlaceholder => T("MainPlaceholder");
    /// <summary>
    /// Only part of the table has named properties. The sport names, accent names and most settings
    /// labels (Save, Cancel, the Tab… and Sec… keys) are reached through the indexer or T.
    /// </summary>
    public string Sports => T("Sports");
    public string Favorites => T("Favorites");
    public string Search => T("Search");
    public string FilterAll => T("FilterAll");
    public string FilterLive => T("FilterLive");
    public string FilterToday => T("FilterToday");
    public string FilterTomorrow => T("FilterTomorrow");
    public string LiveBadge => T("LiveBadge");
    public string NoEvents => T("NoEvents");
    public string NoFavorites => T("NoFavorites");
    public string DemoData => T("DemoData");
    public string Notifications => T("Notifications");
    /// <summary>
    /// Named LanguageLabel because the class already has a Language property holding the active
    /// code; it reads the "Language" row, for example "Idioma" in Spanish or "Jezik" in Serbian.
    /// </summary>
    public string LanguageLabel => T("Language");
    public string AddFavorite => T("AddFavorite");
    public string RemoveFavorite => T("RemoveFavorite");
    public string CodeEmail => T("CodeEmail");
    public string CodeTotp => T("CodeTotp");
    public string CodePlaceholder => T("CodePlaceholder");
    public string Confirm => T("Confirm");
    public string Back => T("Back");
    public string BadCredentials => T("BadCredentials");
    public string BadCode => T("BadCode");
    public string NeedCode => T("NeedCode");
    public string LoadingCatalog => T("LoadingCatalog");
    public string CatalogFailed => T("CatalogFailed");
    public string LoadingShort => T("LoadingShort");
    public string MarketNavigator => T("MarketNavigator");
    public string FilterFutures => T("FilterFutures");
    public string TabMarkets => T("TabMarkets");
    public string TabGames => T("TabGames");
    public string TabLeagues => T("TabLeagues");
    public string NoGames => T("NoGames");
    public string NoLeagues => T("NoLeagues");
    public string NoLive => T("NoLive");
    /// <summary>
    /// PickMarket and LadderSoon are plain lookups like the rest. With "en" active they return
    /// "Pick a market in the navigator." and "This market's ladder comes next.".
    /// </summary>
    public string PickMarket => T("PickMarket");
    public string TreeView => T("TreeView");
    public string GridView => T("GridView");
    public string LadderSoon => T("LadderSoon");

    /// <summary>
    /// Looks up the pattern for the active language and inserts v as given, so any number
    /// formatting inside v is the caller's. The result is computed at call time; text built from it
    /// does not follow a later Language change until the method is called again, because the
    /// notification only re-reads properties.
    /// </summary>
    public string Volume(string v) =>
        string.Format(CultureInfo.InvariantCulture, T("Volume"), v);
    /// <summary>
    /// Example: Starts("20:00") with "pt" active gives "Começa 20:00". For every format method
    /// here, a pattern with an index above {0} or with unmatched braces would make string.Format
    /// throw FormatException.
    /// </summary>
    public string Starts(string when) =>
        string.Format(CultureInfo.InvariantCulture, T("Starts"), when);
    /// <summary>
    /// The site string is inserted mid-sentence at {0} in each column, e.g. "Couldn't reach {0}.
    /// Please try again." in English, so it should be a short display name rather than a full
    /// message.
    /// </summary>
    public string Unreachable(string site) =>
        string.Format(CultureInfo.InvariantCulture, T("Unreachable"), site);
    /// <summary>
    /// The amount is inserted verbatim, so the currency symbol and decimal separator are whatever
    /// the caller already produced. InvariantCulture has no effect on a string argument.
    /// </summary>
    public string Balance(string amount) =>
        string.Format(CultureInfo.InvariantCulture, T("Balance"), amount);
    /// <summary>
    /// The only format method that takes a number, so InvariantCulture decides how n is rendered.
    /// Under a plain {0} that means digits with no grouping: Markets(1500) with "en" gives "1500
    /// markets", and Markets(12) with "sr" gives "12 tržišta".
    /// </summary>
    public string Markets(int n) =>
        string.Format(CultureInfo.InvariantCulture, T("Markets"), n);
    /// <summary>
    /// The value follows a " · " separator in every column. For example, ConnOk("host") with "es"
    /// active gives "Conexión OK · host".
    /// </summary>
    public string ConnOk(string where) =>
        string.Format(CultureInfo.InvariantCulture, T("ConnOk"), where);
    /// <summary>
    /// The user string is placed after a comma in every language. For example, Welcome("demo") with
    /// "es" active gives "Bienvenido, demo"; an empty string leaves just "Bienvenido, ".
    /// </summary>
    public string Welcome(string user) =>
        string.Format(CultureInfo.InvariantCulture, T("Welcome"), user);
}
