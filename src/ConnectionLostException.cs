using System.IO;

namespace Welmetia;

/// <summary>Kanal üzerinden yazma başarısız oldu: karşı taraf kapandı ya da bağlantı koptu.</summary>
public sealed class ConnectionLostException : IOException
{
    /// <summary>
    /// Thrown wherever a send on the channel reports failure.
    /// </summary>
    public ConnectionLostException() : base("bağlantı koptu") { }
}
