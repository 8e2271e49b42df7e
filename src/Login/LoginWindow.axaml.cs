/*
 * Runs a two-step sign-in window. Credentials go to an MmClient, and if the result asks for an
 * email code or a TOTP code, the form switches to a code panel and sends the same username and
 * password again with that code through the same client. SignInAsync and ConfirmCodeAsync both end
 * in RunAsync, which blocks re-entry with _busy, saves the domain's device tokens after every
 * result, and raises SignedIn on success. Status messages are kept as factories in StatusText.Tag
 * so a language change re-renders them. The text scale is recomputed from a snapshot of sizes
 * taken on the first pass.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.LogicalTree;
using CyraVan.App.Infrastructure;
using CyraVan.App.Provider.Mm;
using CyraVan.App.Text;

namespace CyraVan.App.Login;

public partial class LoginWindow : Window
{
    private readonly AppSettings _settings;
    /// <summary>
    /// True while a request is running: Enter and the buttons are ignored, and both buttons show
    /// the signing-in label.
    /// </summary>
    private bool _busy;

    /// <summary>Sessão concluída.</summary>
    public event Action<MmSession>? SignedIn;

    /// <summary>
    /// A new client is made on each credentials submit and reused by the code step; while it is
    /// null, ConfirmCodeAsync returns without doing anything.
    /// </summary>
    private MmClient? _client;
    /// <summary>
    /// Kept between the two steps because the code step resends them; ClearSecrets empties the
    /// password.
    /// </summary>
    private string _pendingUser = "";
    private string _pendingPass = "";
    /// <summary>
    /// Decides whether the typed code is sent as the email or the TOTP argument, and lets RunAsync
    /// spot a repeat request for the same kind.
    /// </summary>
    private SignInOutcome _codeKind;
    // Tamanho de cada controlo (fonte, larguras) e do painel de formulário na escala 100%, para o
    // escalar de forma relativa (ApplyTextScale) em vez de absoluta.
    private readonly Dictionary<Control, (double font, double width, double height)> _base = new();
    /// <summary>
    /// Filled only in the first ApplyTextScale pass and used as the 100% reference after that.
    /// </summary>
    private double _baseFormWidth;
    private double _baseWindowWidth;

    /// <summary>
    /// Uses a fresh default AppSettings.
    /// </summary>
    public LoginWindow() : this(new AppSettings()) { }

    public LoginWindow(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        BuildLanguageSelector();
        RememberBox.IsChecked = _settings.RememberMe;
        // Só se preenche o nome guardado com "lembrar-me" ligado.
        if (_settings.RememberMe) UsernameBox.Text = _settings.RememberedUsername;
        // Both subscriptions are removed in Window_Closed so that no handler runs after the window
        // closes.
        Loc.I.PropertyChanged += OnLanguageChanged;
        App.SettingsApplied += ApplyTextScale;
        Opened += Window_Opened;
        Closed += Window_Closed;
        KeyDown += OnKeyDown;
    }

    /// <summary>Escala o texto de "login" (TypeZoneSetting, por defeito 100%).</summary>
    private void ApplyTextScale()
    {
        // Size 120 gives 1.2; a missing "login" entry or a null Size gives 1.0; the clamp turns
        // 200 into 1.6 and 50 into 0.8.
        var zoom = (_settings.ThemeType.TryGetValue("login", out var tz) ? tz.Size ?? 100 : 100) / 100.0;
        zoom = Math.Clamp(zoom, 0.8, 1.6);
        // Snapshot na 1ª passagem (a janela já abriu com a escala anterior); depois recalcula tudo a
        // partir dele — escalar o valor actual multiplicaria por zoom a cada mudança.
        if (_base.Count == 0)
        {
            _baseFormWidth = FormPanel.Width;
            _baseWindowWidth = Width;
            foreach (var c in Card.GetLogicalDescendants().OfType<Control>())
                if ((c is TextBlock || c is TemplatedControl) && c is not PathIcon)
                {
                    _base[c] = (c is TextBlock tb ? tb.FontSize : ((TemplatedControl)c).FontSize,
                        c.Width, c.Height);
                }
        }
        // Never below 1, so a smaller zoom only shrinks fonts. At zoom 0.9 a 14pt font becomes
        // 12.6 while heights and widths keep their base values.
        var factor = Math.Max(1.0, zoom);
        foreach (var (control, (font, width, height)) in _base)
        {
            if (control is TextBlock tb) tb.FontSize = Math.Round(font * zoom, 1);
            else if (control is TemplatedControl tc) tc.FontSize = Math.Round(font * zoom, 1);
            // Heights change only for non-TextBlock controls other than Logo, and widths only for
            // RadioButtons; NaN means the size was never set and is left alone.
            if (control != Logo && control is not TextBlock)
            {
                if (!double.IsNaN(height)) control.Height = Math.Round(height * factor);
                if (!double.IsNaN(width) && control is RadioButton)
                    control.Width = Math.Round(width * factor);
            }
        }
        Logo.Width = Logo.Height = Math.Round(72 * factor);
        FormPanel.Width = Math.Round(_baseFormWidth * factor);
        // The window grows by the same amount as the form. With a 400 window, a 300 form and
        // factor 1.2, the form becomes 360 and the window 460.
        Width = Math.Round(_baseWindowWidth + _baseFormWidth * (factor - 1));
    }

    private void BuildLanguageSelector()
    {
        foreach (var (code, label) in Loc.Languages)
        {
            // The Tag holds the language code so OnLanguageChanged can re-select the matching
            // button.
            var rb = new RadioButton { Classes = { "seg" }, Content = label, GroupName = "lang", IsChecked = Loc.I.Language == code, Tag = code };
            rb.IsCheckedChanged += (_, _) =>
            {
                // The event also fires on the button being unchecked; only the newly checked one
                // saves the language.
                if (rb.IsChecked != true) return;
                Loc.I.Language = _settings.Language = code;
                _settings.Save();
                Log.Info("UI", $"língua {code}");
            };
            LanguagePanel.Children.Add(rb);
        }
    }

    /// <summary>Actualiza os textos definidos pelo código quando a língua muda.</summary>
    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Erros e avisos são guardados como factory: a língua tem que mudar inclusive no estado visível.
        if (StatusText.Tag is Func<string> tagged) StatusText.Text = tagged();
        // A seleção dos RadioButton segue a língua pelo Tag.
        foreach (var rb in LanguagePanel.Children.OfType<RadioButton>())
            rb.IsChecked = rb.Tag as string == Loc.I.Language;
        // Keeps the labels in step with the busy state in the new language.
        SignInButton.Content = _busy ? Loc.I.SigningIn : Loc.I.SignIn;
        ConfirmButton.Content = _busy ? Loc.I.SigningIn : Loc.I.Confirm;
        if (CodePanel.IsVisible) CodeInfo.Text = CodeText();
    }

    private void Window_Opened(object? sender, EventArgs e)
    {
        // The first scale pass, which takes the snapshot. Focus goes to the password box when a
        // remembered username is already filled in.
        ApplyTextScale();
        (string.IsNullOrEmpty(UsernameBox.Text) ? UsernameBox : PasswordBox).Focus();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        Loc.I.PropertyChanged -= OnLanguageChanged;
        App.SettingsApplied -= ApplyTextScale;
    }

    // Com decorations None o SO não arrasta a janela — o arrasto é nosso.
    private void Card_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }

    private void Settings_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Settings.SettingsWindow.ShowSingle(this);

    private void Close_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    // Qualquer alteração no campo limpa o aviso: o aviso antigo não
    // pode continuar a dizer "palavra-passe errada" depois de o utilizador a ter corrigido.
    private void Field_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // A non-null Tag means a message is on screen, so it is cleared only then.
        if (StatusText.Tag is not null) SetStatus(null);
    }

    private void Reveal_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // '\0' shows the text in plain form; each click switches between masked and plain.
        PasswordBox.PasswordChar = PasswordBox.PasswordChar == '\0' ? '•' : '\0';
        PasswordBox.Focus();
    }

    private void Remember_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _settings.RememberMe = RememberBox.IsChecked == true;
        // Turning the option off forgets the stored username at once, not just at the next
        // sign-in.
        if (!_settings.RememberMe) _settings.RememberedUsername = null;
        _settings.Save();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter submits whichever step is showing. Escape only works in the code step, where
            // it goes back to the credentials.
            if (!CodePanel.IsVisible) _ = SignInAsync();
            else _ = ConfirmCodeAsync();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && CodePanel.IsVisible)
        {
            ShowCredentials();
            e.Handled = true;
        }
    }

    private void SignIn_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => _ = SignInAsync();

    private async Task SignInAsync()
    {
        if (_busy) return;
        // The username is trimmed, so " ana " becomes "ana".
        var username = UsernameBox.Text?.Trim() ?? "";
        var password = PasswordBox.Text ?? "";          // sem Trim — a senha vai como foi escrita
        if (username.Length == 0 || password.Length == 0)
        {
            SetStatus(() => Loc.I.NeedCredentials, error: true);
            (username.Length == 0 ? UsernameBox : PasswordBox).Focus();
            return;
        }

        // Every credentials submit starts a new client built with the device tokens cached for the
        // current domain.
        _client = NewClient();
        _pendingUser = username;
        _pendingPass = password;
        await RunAsync(null, null, fromCodeStep: false);
    }

    private void Confirm_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => _ = ConfirmCodeAsync();

    private async Task ConfirmCodeAsync()
    {
        if (_busy || _client is null) return;
        // Spaces are removed anywhere in the code, so "123 456" becomes "123456".
        var code = (CodeBox.Text ?? "").Replace(" ", "").Trim();
        if (code.Length == 0)
        {
            SetStatus(() => Loc.I.NeedCode, error: true);
            CodeBox.Focus();
            return;
        }
        // Only one of the two code arguments is set, chosen by _codeKind.
        await RunAsync(
            _codeKind == SignInOutcome.NeedsEmailCode ? code : null,
            _codeKind == SignInOutcome.NeedsTotp ? code : null,
            fromCodeStep: true);
    }

    private MmClient NewClient()
    {
        var domain = _settings.Domain;
        _settings.DeviceTokens.TryGetValue(domain, out var tokens);
        // "pt" and "es" map to upper case; any other language falls back to "EN".
        var lang = Loc.I.Language switch { "pt" => "PT", "es" => "ES", _ => "EN" };
        return new MmClient(domain, lang, tokens);
    }

    private async Task RunAsync(string? emailCode, string? totpCode, bool fromCodeStep)
    {
        SetBusy(true);
        SetStatus(null);
        // Never null here, because both callers only reach this point after _client is set.
        var client = _client!;

        try
        {
            var result = await client.SignInAsync(_pendingUser, _pendingPass, emailCode, totpCode);

            // Cache do device_token por domínio, gravado em todos os resultados.
            _settings.DeviceTokens[_settings.Domain] = new Dictionary<string, string>(client.DeviceTokens);
            _settings.Save();

            switch (result.Outcome)
            {
                case SignInOutcome.Success:
                    // The stored username changes only after a successful sign-in.
                    _settings.RememberedUsername = _settings.RememberMe ? _pendingUser : null;
                    _settings.Save();
                    ClearSecrets();
                    SignedIn?.Invoke(result.Session!);
                    break;

                case SignInOutcome.NeedsEmailCode:
                case SignInOutcome.NeedsTotp:
                    // A repeat request for the same kind right after sending a code means the code
                    // was wrong; a request for a different kind switches the panel instead.
                    if (fromCodeStep && result.Outcome == _codeKind)
                    {
                        SetStatus(() => Loc.I.BadCode, error: true);
                        CodeBox.Text = "";
                        CodeBox.Focus();
                    }
                    else ShowCode(result.Outcome);
                    break;

                case SignInOutcome.Rejected:
                    // Mostra o detalhe do backend, se houver.
                    var detail = result.Detail;
                    // In the code step any rejection reads as a bad code. Otherwise the backend's
                    // detail is shown, or the generic message if the detail is blank.
                    SetStatus(() => fromCodeStep
                        ? Loc.I.BadCode
                        : string.IsNullOrWhiteSpace(detail) ? Loc.I.BadCredentials : detail!,
                        error: true);
                    break;

                // Any other outcome is reported as the domain being unreachable.
                default:
                    SetStatus(() => Loc.I.Unreachable(client.Domain), error: true);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Nada de password/código/token no log — só o tipo da falha.
            Log.Info("LOGIN", $"erro inesperado: {ex.GetType().Name}");
            // Exceptions show the same unreachable message as unknown outcomes.
            SetStatus(() => Loc.I.Unreachable(client.Domain), error: true);
        }
        finally
        {
            // Runs even after an exception, so the buttons never stay disabled.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        SignInButton.IsEnabled = ConfirmButton.IsEnabled = !busy;
        SignInButton.Content = busy ? Loc.I.SigningIn : Loc.I.SignIn;
        ConfirmButton.Content = busy ? Loc.I.SigningIn : Loc.I.Confirm;
    }

    private string CodeText() => _codeKind == SignInOutcome.NeedsTotp ? Loc.I.CodeTotp : Loc.I.CodeEmail;

    private void ShowCode(SignInOutcome kind)
    {
        _codeKind = kind;
        CodeInfo.Text = CodeText();
        CodeBox.Text = "";
        CredentialsPanel.IsVisible = false;
        CodePanel.IsVisible = true;
        CodeBox.Focus();
    }

    private void Back_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ShowCredentials();

    private void ShowCredentials()
    {
        CodePanel.IsVisible = false;
        CredentialsPanel.IsVisible = true;
        SetStatus(null);
        // Going back also empties the password, so it has to be typed again.
        ClearSecrets();
        PasswordBox.Focus();
    }

    private void ClearSecrets()
    {
        // Segredos em memória de processo: limpar quando deixam de ser precisos.
        _pendingPass = "";
        PasswordBox.Text = "";
        CodeBox.Text = "";
    }

    private void ForgotPassword_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => OpenSite();

    /// <summary>Abre o site do domínio escolhido no navegador predefinido do SO.</summary>
    private async void OpenSite()
    {
        // As an async void method, it must catch its own failures; a missing launcher just does
        // nothing.
        try
        {
            var launcher = TopLevel.GetTopLevel(this)?.Launcher;
            if (launcher is not null)
                await launcher.LaunchUriAsync(new Uri($"https://{_settings.Domain}/exchange"));
        }
        catch (Exception ex)
        {
            Log.Info("UI", $"abrir site falhou: {ex.GetType().Name}");
        }
    }

    // Erros e avisos são guardados como factory, não como string: ao mudar de língua o aviso tem que
    // mudar com ela.
    private void SetStatus(Func<string>? text, bool error = false)
    {
        // A null Tag means no message; Field_TextChanged and OnLanguageChanged both depend on
        // this.
        StatusText.Tag = text;
        StatusText.Text = text?.Invoke() ?? "";
        // Cor de erro ou neutra, seguindo o tema.
        StatusText.Bind(TextBlock.ForegroundProperty,
            this.GetResourceObservable(error ? "Bp.Error" : "Bp.Muted"));
    }
}
