namespace Welmetia;

/// <summary>Kopyalanan şey: metin, bağlantı veya resim.</summary>
internal enum ClipKind
{
    /// <summary>
    /// Values are implicit from zero, so reordering members changes them.
    /// </summary>
    Text,
    Link,
    Image,
}
