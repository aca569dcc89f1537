namespace SymeRex;

/// <summary>Сохранённый компьютер: адрес, TLS-отпечаток и код доступа.</summary>
internal record Invite(string Name, string Host, int Port, string Fingerprint, string Secret)
{
    internal Invite Edit(string name, string? host = null)
    {
        name = name.Trim();
        if (name.Length is 0 or > 100) throw new ArgumentException("Название — от 1 до 100 символов.");
        host = host?.Trim() ?? Host;
        if (!Network.ValidHost(host))
            throw new ArgumentException("Укажите сетевое имя или частный IP-адрес, например OFFICE-PC или 192.168.3.70.");
        return this with { Name = name, Host = host };
    }
}
