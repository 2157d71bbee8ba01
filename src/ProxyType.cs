namespace RalraNor
{
    /// <summary>
    /// The INI value ProxyType is the member's integer value, 0..3.
    /// </summary>
    enum ProxyType
    {
        None = 0,
        Http = 1,
        Socks4 = 2,
        Socks5 = 3
    }
}
