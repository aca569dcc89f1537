using System.Text.Json;

namespace SymeRex;

/// <summary>Сервер-посредник и источники обновлений.</summary>
internal sealed record ServerOptions
{
    public string RelayHost { get; init; } = "relay.example";
    public int RelayPort { get; init; } = 45832;
    // Отпечаток сертификата сервера-посредника: здесь — заглушка stubs/relay; отпечаток настоящего сервера задаётся в настройках.
    public string CertificatePin { get; init; } = "048DABCD93EF5CFA0950481604DFB5907E42FCD30BF0F203090AF463E007771E";
    public bool RelayEnabled { get; init; } = true;
    public string LocalUpdates { get; init; } = Updater.Source;
    public string RemoteUpdates { get; init; } = "https://updates.example/";
}

internal static class ServerSettings
{
    static string FilePath => Path.Combine(Storage.Root, "servers.json");

    internal static ServerOptions Load()
    {
        try { return Upgrade(JsonSerializer.Deserialize<ServerOptions>(File.ReadAllBytes(FilePath)) ?? new()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    internal static void Save(ServerOptions options)
    {
        Validate(options);
        Storage.WriteAtomic(FilePath, JsonSerializer.SerializeToUtf8Bytes(options, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Прежние версии хранили адрес сервера обновлений по IP (старый IP посредника Relay.Open понимает сам).</summary>
    internal static ServerOptions Upgrade(ServerOptions options) => options with
    {
        RemoteUpdates = options.RemoteUpdates == "https://203.0.113.10:45833/" ? "https://updates.example/" : options.RemoteUpdates
    };

    internal static void Validate(ServerOptions options)
    {
        if (Uri.CheckHostName(options.RelayHost) == UriHostNameType.Unknown)
            throw new ArgumentException("Укажите имя или IP-адрес сервера-посредника.");
        if (options.RelayPort is < 1 or > 65535)
            throw new ArgumentException("Порт сервера — от 1 до 65535.");
        if (options.CertificatePin is not { Length: 64 } pin || !pin.All(Uri.IsHexDigit))
            throw new ArgumentException("Отпечаток сертификата сервера — 64 шестнадцатеричных символа (SHA-256).");
        if (options.RemoteUpdates.Length > 0 && (!Uri.TryCreate(options.RemoteUpdates, UriKind.Absolute, out var remote) ||
            remote.Scheme != "https" || !options.RemoteUpdates.EndsWith("/")))
            throw new ArgumentException("Адрес обновлений на сервере — https://…/ с косой чертой в конце.");
        if (options.LocalUpdates.Length > 0 && !Path.IsPathFullyQualified(options.LocalUpdates))
            throw new ArgumentException("Локальная папка обновлений — полный путь, например \\\\server\\share\\CyreRex.");
    }

    internal static Form CreateDialog()
    {
        var current = Load();
        var dialog = new Form
        {
            Text = "Серверы и источники обновлений", ClientSize = new Size(560, 470),
            StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false
        };
        var relay = new CheckBox { Text = "Подключаться через сервер, если прямой адрес недоступен", AutoSize = true, Location = new Point(20, 20), Checked = current.RelayEnabled };
        var host = new TextBox { Text = current.RelayHost, Bounds = new Rectangle(20, 88, 380, 30), MaxLength = 253 };
        var port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = current.RelayPort, Bounds = new Rectangle(420, 88, 120, 30) };
        var pin = new TextBox { Text = current.CertificatePin, Bounds = new Rectangle(20, 156, 520, 30), MaxLength = 64 };
        var local = new TextBox { Text = current.LocalUpdates, Bounds = new Rectangle(20, 250, 520, 30), MaxLength = 1024 };
        var remote = new TextBox { Text = current.RemoteUpdates, Bounds = new Rectangle(20, 318, 520, 30), MaxLength = 1024 };
        var save = new Button { Text = "Сохранить", Bounds = new Rectangle(400, 410, 140, 38) };
        var cancel = new Button { Text = "Отмена", Bounds = new Rectangle(250, 410, 140, 38), DialogResult = DialogResult.Cancel };
        dialog.Controls.AddRange([
            relay, Caption("Сервер-посредник", 20, 60), host, Caption("Порт", 420, 60), port,
            Caption("Отпечаток сертификата сервера (SHA-256)", 20, 128), pin,
            Caption("Локальная папка обновлений", 20, 222), local,
            Caption("Обновления с сервера (HTTPS)", 20, 290), remote,
            Caption("Локальная папка проверяется первой. Пустое поле отключает источник.", 20, 360, 9), save, cancel
        ]);
        UiTheme.Apply(dialog); UiTheme.Primary(save);
        dialog.AcceptButton = save; dialog.CancelButton = cancel;
        save.Click += (_, _) =>
        {
            try
            {
                Save(current with
                {
                    RelayEnabled = relay.Checked, RelayHost = host.Text.Trim(), RelayPort = (int)port.Value,
                    CertificatePin = pin.Text.Trim(), LocalUpdates = local.Text.Trim(), RemoteUpdates = remote.Text.Trim()
                });
                dialog.DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { MessageBox.Show(dialog, ex.Message, "Не удалось сохранить"); }
        };
        return dialog;
    }

    internal static bool ShowDialog(IWin32Window owner)
    {
        using var dialog = CreateDialog();
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    static Label Caption(string text, int x, int y, float size = 10) => new()
    {
        Text = text, Location = new Point(x, y), AutoSize = true, Font = new Font("Segoe UI", size),
        ForeColor = size < 10 ? Color.DimGray : UiTheme.Ink
    };
}
